/*
 * Gets a property name, and the object it was read from, out of a lambda such as () => this.Count,
 * and raises PropertyChanged for that name. Notify and GetPropertyName both rely on GetParameters
 * to take the lambda apart.
 */
using System;
using System.Linq.Expressions;
using System.ComponentModel;
using System.Collections.Generic;
using System.Reflection;

namespace AlbeRo.Viper.WpfPresenter
{
    public static class NotificationExtensions
    {
        public static void Notify(this PropertyChangedEventHandler eventHandler, Expression<Func<object>> expression)
        {
            if (eventHandler != null)
            {
                ConstantExpression constantExpression;
                string propertyName;
                GetParameters(expression, out constantExpression, out propertyName);

                // The sender is the constant the property was read from, so the lambda must read
                // the property straight off a captured object such as this.
                foreach (Delegate del in eventHandler.GetInvocationList())
                    del.DynamicInvoke(constantExpression.Value, new PropertyChangedEventArgs(propertyName));
            }
        }

        public static string GetPropertyName(Expression<Func<object>> expression)
        {
            ConstantExpression constantExpression;
            string propertyName;
            GetParameters(expression, out constantExpression, out propertyName);

            return propertyName;
        }
        
        private static void GetParameters(Expression<Func<object>> expression, out ConstantExpression constantExpression, out string propertyName)
        {
            LambdaExpression lamdaExpression = expression;
            MemberExpression memberExpression;
            // A value-type property boxed to object shows up as a Convert node around the member
            // access, so that node is unwrapped first.
            if (lamdaExpression.Body is UnaryExpression)
            {
                UnaryExpression unaryExpression = lamdaExpression.Body as UnaryExpression;
                memberExpression = (MemberExpression)unaryExpression.Operand;
            }
            else
            {
                memberExpression = (MemberExpression)lamdaExpression.Body;
            }

            constantExpression = memberExpression.Expression as ConstantExpression;
            // This cast requires the member to be a property; a field access throws
            // InvalidCastException.
            PropertyInfo propertyInfo = (PropertyInfo)memberExpression.Member;
            propertyName = propertyInfo.Name;
        }

        public static IEnumerable<PropertyInfo> GetProperties(this Type type)
        {
            return type.GetProperties();
        }
    }
}
