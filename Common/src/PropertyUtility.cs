using System;
using System.Linq.Expressions;

namespace Common
{
    public static class PropertyUtility
    {
        /// <summary>
        /// The name of the property that the expression reads, e.g. "Volume" for () => Volume.
        /// </summary>
        public static string GetPropertyName<T>(Expression<Func<T>> property)
        {
            Expression body = property.Body;
            if (body is UnaryExpression unary)
                body = unary.Operand;
            var member = body as MemberExpression;
            if (member == null)
                throw new ArgumentException("The expression does not read a property", nameof(property));
            return member.Member.Name;
        }
    }
}
