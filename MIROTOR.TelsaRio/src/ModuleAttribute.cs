using System;

namespace MIROTOR.TelsaRio
{
	/// <summary>
	/// Identifies an assembly as a module by its short and long names.
	/// </summary>
	[Serializable]
	[AttributeUsage(AttributeTargets.Assembly)]
	public class ModuleAttribute : Attribute
	{
		public ModuleAttribute(string ModuleShortName)
		{
			this.shortName = ModuleShortName;
		}

		public ModuleAttribute(string ModuleShortName, string ModuleLongName)
			: this (ModuleShortName)
		{
			this.longName = ModuleLongName;
		}

		public string ShortName
		{
			get {return this.shortName;}
		}

		public string LongName
		{
			// Falls back to the short name when no long name was given.
			get {return this.longName == null ? this.shortName : this.longName;}
		}



		protected string shortName;
		protected string longName = null;
	}
}
