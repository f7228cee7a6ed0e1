/*
 * Carries one field at a time between the serialization base class and its overridable hooks. One
 * instance is created per save or restore and moved from field to field with SetNextField, so a
 * hook sees the current field, its value and type, and can set Handled to skip the default step.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace MIROTOR.Library.Serialization
{
    public class FieldSerializationEventArgs : SerializationEventArgs
    {
        private FieldInfo _fieldInfo;
        private object _value;
        private Type _valueType;
        private bool _handled = false;

        public FieldSerializationEventArgs(SerializationInfo info, StreamingContext context)
            : this(info, context, null, null, null) { }

        public FieldSerializationEventArgs(SerializationInfo info, StreamingContext context, FieldInfo fieldInfo)
            : this(info, context, fieldInfo, null, null) { }
        public FieldSerializationEventArgs(SerializationInfo info, StreamingContext context, FieldInfo fieldInfo, Object value, Type valueType)
            : base(info, context)
        {
            _fieldInfo = fieldInfo;
            _value = value;
            _valueType = valueType;
        }

        public FieldInfo FieldInfo
        {
            get { return _fieldInfo; }
        }

        public Object Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public Type ValueType
        {
            get { return _valueType; }
            set { _valueType = value; }
        }

        public bool Handled
        {
            get { return _handled; }
            set { _handled = value; }
        }

        /// <summary>
        /// Clears Handled so a flag set for the previous field does not carry over, and takes the
        /// type from the field's declared type rather than from the runtime type of the value.
        /// </summary>
        internal void SetNextField(FieldInfo fieldInfo, Object fieldValue)
        {
            _fieldInfo = fieldInfo;
            _value = fieldValue;
            _valueType = fieldInfo.FieldType;
            _handled = false;
        }

        internal void SetValue(Object value, Type valueType)
        {
            _value = value;
            _valueType = valueType;
        }

    }
}
