// Stand-in for Seldavex.MvvmTools' ObjectCloner (outside toolkit).
using System;
using System.Linq;

namespace Seldavex.MvvmTools.Helpers.Implementations
{
    /// <summary>Marks a property that ObjectCloner leaves out.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CloneIgnoreAttribute : Attribute
    {
    }

    public static class ObjectCloner
    {
        /// <summary>
        /// A new instance of the object's type with every public read-write property copied, but [CloneIgnore] ones;
        /// an array gets a new array of cloned elements.
        /// </summary>
        public static object CloneObject(object source)
        {
            if (source == null)
                return null;
            var type = source.GetType();
            var clone = Activator.CreateInstance(type);
            foreach (var property in type.GetProperties().Where(p => p.CanRead && p.CanWrite
                && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0
                && !p.IsDefined(typeof(CloneIgnoreAttribute), true)))
            {
                var value = property.GetValue(source);
                if (value is Array array)
                    value = CloneArray(array);
                property.SetValue(clone, value);
            }
            return clone;
        }

        private static Array CloneArray(Array array)
        {
            var copy = (Array)array.Clone();
            for (var i = 0; i < copy.Length; i++)
            {
                var element = copy.GetValue(i);
                if (element is ICloneable cloneable)
                    copy.SetValue(cloneable.Clone(), i);
                else if (element != null && !element.GetType().IsValueType && !(element is string))
                    copy.SetValue(CloneObject(element), i);
            }
            return copy;
        }
    }
}
