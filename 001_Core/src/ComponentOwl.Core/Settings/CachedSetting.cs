using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

/// <summary>
/// Represents a value of <see cref="ComponentOwl.Core.Settings.XmlSettings"/>.
/// </summary>
internal sealed class CachedSetting
{
    /// <summary>
    /// The boxed value.
    /// </summary>
    private object value;

    /// <summary>
    /// The string representation of the boxed value.
    /// </summary>
    private string strValue;

    /// <summary>
    /// A value indicating whether <see cref="strValue"/> was serialized via a
    /// <see cref="BinaryFormatter"/>.
    /// </summary>
    private bool isBinary;

    /// <summary>
    /// Gets the string representation of the boxed value.
    /// </summary>
    /// <value>The string representation of the boxed value.</value>
    public string Text
    {
        get
        {
            // A null strValue means the text is stale. SetObject and the object constructor clear
            // it, and the text is rebuilt on first read.
            if (this.strValue == null)
                // See if the dirty flag was set
                this.UpdateStringValue();

            return this.strValue;
        }
    }

    /// <summary>
    /// Gets a value indicating whether <see cref="Text"/> was serialized via a
    /// <see cref="BinaryFormatter"/>.
    /// </summary>
    /// <value>
    /// <c>true</c> if <see cref="Text"/> was serialized via a
    /// <see cref="BinaryFormatter"/>; otherwise, <c>false</c>.
    /// </value>
    public bool IsBinary
    {
        get
        {
            if (this.strValue == null)
                // See if the dirty flag was set
                this.UpdateStringValue();

            return this.isBinary;
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CachedSetting"/> class.
    /// </summary>
    /// <param name="value">The boxed value to encapsulate.</param>
    public CachedSetting(object value)
    {
        this.value = value;
        this.strValue = null;
        this.isBinary = false;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CachedSetting"/> class.
    /// </summary>
    /// <param name="value">The string representation of the boxed value to encapsulate.</param>
    /// <param name="isBinary">
    /// A value indicating whether the string representation of the boxed value was serialized
    /// via a <see cref="BinaryFormatter"/>.
    /// </param>
    public CachedSetting(string value, bool isBinary)
    {
        this.value = null;
        this.strValue = value;
        this.isBinary = isBinary;
    }

    /// <summary>
    /// Unboxes and returns the serialized value.
    /// </summary>
    /// <param name="type">The type of the unboxed value.</param>
    /// <returns>The unboxed value.</returns>
    public object GetObject(Type type)
    {
        // A cached non-null value is returned whatever type is asked for. A value that
        // deserializes to null is deserialized again on every call.
        if (this.value == null)
            this.UpdateValue(type);

        return this.value;
    }

    /// <summary>
    /// Sets the boxed value.
    /// </summary>
    /// <param name="value">The value to set.</param>
    public void SetObject(object value)
    {
        this.value = value;
        this.strValue = null;
    }

    /// <summary>
    /// Unboxes the value.
    /// </summary>
    /// <param name="type">The type to unbox the boxed value to.</param>
    private void UpdateValue(Type type)
    {
        // UpdateStringValue stores null as an empty string, so an empty string reads back as null.
        if (string.IsNullOrEmpty(this.strValue))
        {
            // Obtain default value
            this.value = null;
            return;
        }

        try
        {
            if (this.isBinary)
            {
                MemoryStream stream = new MemoryStream(Convert.FromBase64String(this.strValue));
                // The binder limits which types the stream may create to the requested type and
                // its parts.
                this.value = new BinaryFormatter { Binder = new TypeBinder(type) }.Deserialize(stream);
                stream.Close();
                stream.Dispose();
            }
            else
                // Deserialize the string
                this.value = TypeDescriptor.GetConverter(type).ConvertFromString(this.strValue);
        }
        catch (Exception)
        {
            // Obtain default value
            this.value = null;
        }
    }

    /// <summary>
    /// Serializes the value to a string.
    /// </summary>
    private void UpdateStringValue()
    {
        // If the value is null there isn't anything to serialize
        if (this.value == null)
        {
            // This pairs with UpdateValue, where an empty non-binary string reads back as null.
            this.strValue = string.Empty;
            this.isBinary = false;
            return;
        }

        TypeConverter converter = TypeDescriptor.GetConverter(this.value.GetType());
        // Text is used only when the converter works both ways, so UpdateValue can read the value
        // back. BinaryFormatter throws for types not marked serializable, and that exception is
        // not caught here.
        if (converter != null && converter.CanConvertFrom(typeof(string)) &&
            converter.CanConvertTo(typeof(string)))
        {
            // ConvertToString and ConvertFromString both use the current culture, so text is read
            // under whatever culture is current at read time.
            this.strValue = converter.ConvertToString(this.value);
            this.isBinary = false;
        }
        else
        {
            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, this.value);
            byte[] buffer = stream.ToArray();
            stream.Close();
            stream.Dispose();

            this.strValue = Convert.ToBase64String(buffer);
            this.isBinary = true;
        }
    }

    /// <summary>
    /// Binds only the unboxed type and the types it is made of, so that a binary value cannot
    /// create objects of any other type.
    /// </summary>
    private sealed class TypeBinder : SerializationBinder
    {
        /// <summary>
        /// The type to unbox the value to.
        /// </summary>
        private readonly Type type;

        /// <summary>
        /// Initializes a new instance of the <see cref="TypeBinder"/> class.
        /// </summary>
        /// <param name="type">The type to unbox the value to.</param>
        public TypeBinder(Type type)
        {
            this.type = type;
        }

        /// <summary>
        /// Returns the named type, if it is <see cref="type"/> or one of the types it is made of.
        /// </summary>
        /// <exception cref="SerializationException">Any other type is named.</exception>
        public override Type BindToType(string assemblyName, string typeName)
        {
            // A type that cannot be loaded gives null and is rejected like any type outside the
            // requested one.
            Type bound = Type.GetType(Assembly.CreateQualifiedName(assemblyName, typeName));
            if (bound == null || !IsPartOf(bound, this.type, 0))
                throw new SerializationException(typeName);

            return bound;
        }

        /// <summary>
        /// Determines whether a type is the specified type, its element type, one of its generic
        /// arguments or the type of one of its fields, down to a few levels.
        /// </summary>
        private static bool IsPartOf(Type bound, Type type, int depth)
        {
            // Matching is by exact type. A field declared as a base class or interface does not
            // admit instances of derived types.
            if (bound == type)
                return true;
            // The depth bound ends recursion on types whose fields refer back to themselves. A
            // type is still matched at depth 9 but not expanded further. Primitives have no parts
            // to inspect.
            if (type == null || depth > 8 || type.IsPrimitive)
                return false;
            if (type.HasElementType && IsPartOf(bound, type.GetElementType(), depth + 1))
                return true;
            foreach (Type argument in type.GetGenericArguments())
                if (IsPartOf(bound, argument, depth + 1))
                    return true;
            // Fields marked NonSerialized are never written by BinaryFormatter, so their types are
            // not admitted.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!field.IsNotSerialized && IsPartOf(bound, field.FieldType, depth + 1))
                    return true;

            return false;
        }
    }
}
