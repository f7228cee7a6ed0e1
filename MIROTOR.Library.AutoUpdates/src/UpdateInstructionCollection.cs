/*
 * Keeps an ordered, typed list of UpdateInstruction objects on top of CollectionBase, and can
 * build an instruction from a command and a file.
 */
using System;
using System.Collections;

namespace MIROTOR.Library.AutoUpdates
{
	[Serializable]
	public sealed class UpdateInstructionCollection : CollectionBase
	{
		#region Constructors

		public UpdateInstructionCollection()
		{
		}

        #endregion // Constructors

        #region Methods

        public int Add(UpdateInstruction item) {
			return InnerList.Add(item);
		}

		public UpdateInstruction Add(AutoUpdateCommands command, FileInformation fileInfo) {
			UpdateInstruction instruction = new UpdateInstruction(command, fileInfo);
			Add(instruction);
			return instruction;
		}

		/// <summary>
		/// Grows capacity once by the incoming count; a non-UpdateInstruction element throws at the
		/// cast after the earlier items were added.
		/// </summary>
		public void AddRange(ICollection items) {
			InnerList.Capacity += items.Count;
			foreach (Object o in items)
				Add((UpdateInstruction)o);
		}

		public void Remove(UpdateInstruction item) {
			InnerList.Remove(item);
		}

		/// <summary>
		/// UpdateInstruction does not override Equals, so this matches only the same instance.
		/// </summary>
		public bool Contains(UpdateInstruction item) {
			return InnerList.Contains(item);
		}

        #endregion // Methods

        #region Properties

        /// <summary>
        /// An item of another type gives null; an index out of range still throws.
        /// </summary>
        public UpdateInstruction this[int index] {
			get {
				return InnerList[index] as UpdateInstruction;
			}
		}

        #endregion // Properties
    }
}
