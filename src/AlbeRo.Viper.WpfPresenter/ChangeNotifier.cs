using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// Backing value of a notified presenter property: setting a new value raises the
    /// presenter's notification for that property.
    /// </summary>
    /// <typeparam name="T">The property type.</typeparam>
    public class ChangeNotifier<T>
    {
        #region Members

        private readonly Expression<Func<object>> property;
        private readonly Action<Expression<Func<object>>> notify;
        private T value;

        #endregion //Members

        #region Constructors

        /// <summary>
        /// Binds a backing value to a property of a presenter.
        /// </summary>
        /// <param name="property">Lambda naming the property, e.g. <c>() => this.Name</c>.</param>
        /// <param name="notify">The presenter's <see cref="PresenterBase.NotifyAction"/>.</param>
        public ChangeNotifier(Expression<Func<T>> property, Action<Expression<Func<object>>> notify)
        {
            if (property == null)
            {
                throw new ArgumentNullException("property");
            }

            // The lambda is rebuilt as Func<object> with a Convert so every property type fits the
            // shared notify signature. For example, () => this.Count of type int becomes () =>
            // (object)this.Count, and the property name is read from this rebuilt form.
            this.property = Expression.Lambda<Func<object>>(Expression.Convert(property.Body, typeof(object)));
            this.PropertyName = NotificationExtensions.GetPropertyName(this.property);
            this.notify = notify;
        }

        #endregion //Constructors

        #region Properties

        /// <summary>
        /// Gets the name of the bound property.
        /// </summary>
        public string PropertyName { get; private set; }

        /// <summary>
        /// Gets or sets the value; a changed value raises the notification for the property.
        /// </summary>
        public T Value
        {
            get
            {
                return this.value;
            }

            set
            {
                // Returns early on an equal value, so assigning the current value never raises a
                // notification. For reference types the comparer uses Equals, so an equal but
                // different instance is not stored either.
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    return;
                }

                this.value = value;
                // A null notify is accepted; the value is then stored without any notification.
                if (this.notify != null)
                {
                    this.notify(this.property);
                }
            }
        }

        #endregion //Properties
    }
}
