/*
 * Exception base that carries every instance field of the runtime type through standard
 * serialization, using reflection and storing each field under its lower-cased name. The
 * constructor and GetObjectData must use the same naming, so two fields whose names differ only in
 * case would collide.
 */
using System;
using System.Data;
using System.Xml.Serialization;
using System.Security;
using System.Security.Permissions;
using System.Runtime.Serialization;
using System.Reflection;

namespace MIROTOR.TelsaRio
{
	/// <summary>
	/// Serializable exception
	/// </summary>
	[Serializable()]
	public class SerializableExceptionBase : ApplicationException, System.Runtime.Serialization.ISerializable
	{
		/// <summary>
		/// Constructs a blank serializable exception.
		/// </summary>
		public SerializableExceptionBase() : base() {}
		/// <summary>
		/// Serializable constructor
		/// </summary>
		protected SerializableExceptionBase(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			// Reflection permission is asserted around the field reads and writes and reverted
			// afterward.
			new ReflectionPermission(ReflectionPermissionFlag.AllFlags).Assert();
			Type thisType = GetType();
			FieldInfo[] fiList = thisType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			foreach ( FieldInfo fi in fiList )
			{
				// Each field must have been stored by GetObjectData under its lower-cased name; a
				// missing name makes GetValue throw.
				object val = info.GetValue(fi.Name.ToLower(), fi.FieldType);
				fi.SetValue(this, val);
			}
			CodeAccessPermission.RevertAssert();
		}
		/// <summary>
		/// Serializable info
		/// </summary>
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			new ReflectionPermission(ReflectionPermissionFlag.AllFlags).Assert();
			Type thisType = GetType();
			FieldInfo[] fiList = thisType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			foreach ( FieldInfo fi in fiList )
				info.AddValue(fi.Name.ToLower(), fi.GetValue(this));
			CodeAccessPermission.RevertAssert();
		}
	}
}
