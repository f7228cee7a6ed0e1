/*
 * Saves and restores every serializable instance field through reflection, keyed by declaring type
 * and field name. GetObjectData stamps a version entry, then walks from the most derived type up
 * to object and passes each field to OnSerializeField. The deserialization constructor walks the
 * same chain into OnRestoreField. Derived classes override the virtual hooks to convert, skip or
 * supply fields.
 */
using System;
using System.Reflection;
using System.Security;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace MIROTOR.Library.Serialization
{
	/// <summary>
	/// Summary description for VersionSafeSerializableBase.
	/// </summary>
	[SerializableAttribute()]
	public abstract class VersionSafeSerializableBase : ISerializable
	{
		public VersionSafeSerializableBase()
		{
		}

		#region serialization

		/// <summary>
		/// For example, field _count declared in Geo.Shape gives "Geo.Shape!_count", so same-named
		/// private fields of a base and a derived class get separate keys.
		/// </summary>
		private string GetFieldKey(System.Reflection.FieldInfo field) 
		{
			return String.Format("{0}!{1}", field.DeclaringType.FullName, field.Name);
		}

		/// <summary>
		/// Runs before any derived constructor body, so code there can overwrite restored values.
		/// </summary>
		protected VersionSafeSerializableBase(SerializationInfo info, StreamingContext context)
		{
			new System.Security.Permissions.ReflectionPermission(ReflectionPermissionFlag.AllFlags).Assert();

			try 
			{
				FieldSerializationEventArgs fieldArgs = new FieldSerializationEventArgs(info, context);

				OnBeginRestore(fieldArgs);

				// DeclaredOnly plus the BaseType walk visits each field once, including private
				// base-class fields that GetFields on the derived type would not return.
				for (Type type = this.GetType(); type != null; type = type.BaseType)
				{
					FieldInfo[] members = type.GetFields(
						BindingFlags.NonPublic 
						| BindingFlags.Public  
						| BindingFlags.Instance
						| BindingFlags.DeclaredOnly
						);  

					foreach (FieldInfo member in members)
					{
						if (member.IsNotSerialized)
							continue;
						if (member.IsLiteral)
							continue;

						fieldArgs.SetNextField(member, null);

						OnRestoreField(fieldArgs);
					}
				}
			}
			finally 
			{
				System.Security.CodeAccessPermission.RevertAssert();
			}
		}

		#region ISerializable Members

		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			new System.Security.Permissions.ReflectionPermission(ReflectionPermissionFlag.AllFlags).Assert();

			try 
			{
				// add the version of this class...
				info.AddValue("__VERSION", SerializationVersion);

				FieldSerializationEventArgs fieldArgs = new FieldSerializationEventArgs(info, context);

				// Runs after the version entry is written, so an override can add its own entries
				// beside it.
				OnBeginSerialize(fieldArgs);

				for (Type type = this.GetType(); type != null; type = type.BaseType)
				{
					FieldInfo[] members = type.GetFields(
						BindingFlags.NonPublic 
						| BindingFlags.Public 
						| BindingFlags.Instance
						| BindingFlags.DeclaredOnly
						);  

					foreach (FieldInfo member in members)
					{
						if (member.IsNotSerialized)
							continue;
						if (member.IsLiteral)
							continue;

						object memberval = member.GetValue(this);

						fieldArgs.SetNextField(member, memberval);

						OnSerializeField(fieldArgs);
					}
				}
			}
			finally 
			{
				System.Security.CodeAccessPermission.RevertAssert();
			}
		}

		protected virtual void OnSerializeField(FieldSerializationEventArgs e)
		{
			// An override can set Handled to skip this entry, or change Value and ValueType before
			// calling this to store a converted form.
			if (!e.Handled)
				e.SerializationInfo.AddValue(GetFieldKey(e.FieldInfo), e.Value, e.ValueType);
		}

		protected virtual void OnRestoreField(FieldSerializationEventArgs e)
		{
			if (!e.Handled)
			{
				string fieldkey = GetFieldKey(e.FieldInfo);

				try 
				{
					// A missing key throws SerializationException and the field keeps its current
					// value; a stored value that cannot convert to the field type throws
					// InvalidCastException.
					object item = e.SerializationInfo.GetValue(fieldkey, e.FieldInfo.FieldType);

					e.FieldInfo.SetValue(this, item);
				}
				catch(SerializationException)
				{
					OnMissingValue(e);
				}
				catch(System.InvalidCastException)
				{
					// try and figure out what the underlying entries type is...
					SerializationEntry? entry = null;

					// Finds the raw entry by key and puts its stored value and type on the event
					// args, so OnInvalidCast can convert and assign it.
					SerializationInfoEnumerator membersEnumerator = e.SerializationInfo.GetEnumerator();
					while(membersEnumerator.MoveNext())
					{
						entry = membersEnumerator.Current;
						if (entry.Value.Name == fieldkey)
						{
							e.SetValue(entry.Value.Value, entry.Value.ObjectType);
						
							OnInvalidCast(e);

							break;
						}
					}
				}
			}
		}

		protected virtual void OnMissingValue(FieldSerializationEventArgs e)
		{
		}

		protected virtual void OnInvalidCast(FieldSerializationEventArgs e)
		{
		}

		protected virtual void OnBeginRestore(SerializationEventArgs e)
		{
		}

		protected virtual void OnBeginSerialize(SerializationEventArgs e)
		{
		}

		protected virtual string SerializationVersion
		{ 
			get { return "1.0.0.0"; }
		}
		#endregion

		#endregion
	}
}
