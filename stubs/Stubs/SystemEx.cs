// Stand-in for the host's WELNEVEL.SystemEx library (general extensions): called members only.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq.Expressions;

namespace WELNEVEL.SystemEx
{
    public static class PropertyChangedEventHandlerExtensions
    {
        /// <summary>Raises PropertyChanged for the property that the expression names, with the
        /// object that the property belongs to as sender.</summary>
        public static void Raise<T>(this PropertyChangedEventHandler handler, Expression<Func<T>> property)
        {
            if (handler == null)
                return;
            var member = (MemberExpression)property.Body;
            var sender = ((ConstantExpression)member.Expression).Value;
            handler(sender, new PropertyChangedEventArgs(member.Member.Name));
        }
    }

    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class StreamExtensions
    {
        /// <summary>Reads the stream from its position to its end.</summary>
        public static byte[] ReadAllBytes(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}

namespace System
{
    public static class ObjectExtensions
    {
        /// <summary>Throws ArgumentNullException, named after the expression's member, when obj is null.</summary>
        public static void ThrowIfNull<T>(this object obj, Expression<Func<T>> name)
        {
            if (obj == null)
                throw new ArgumentNullException(((MemberExpression)name.Body).Member.Name);
        }
    }
}
