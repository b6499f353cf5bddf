using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// Base of every presenter (view-model): property change notification, the dirty flag
    /// and the state the views bind to on every presenter.
    /// </summary>
    public class PresenterBase : INotifyPropertyChanged
    {
        #region Members

        /// <summary>
        /// The access level shared by all presenters: the user's level is one for the whole application.
        /// </summary>
        private static ConfigurationAccessLevel sharedAccessLevel;

        /// <summary>
        /// Guards the lazy creation of sharedAccessLevel. It is static, so every presenter can
        /// reach it, from any thread.
        /// </summary>
        private static readonly object AccessLevelLock = new object();

        private bool isEnabled = true;
        private bool isVisible = true;
        private bool isDirty;
        private bool isValidated;
        private bool isReadOnly;
        private PresenterModes presenterMode;

        #endregion //Members

        #region Events

        /// <summary>
        /// Raised when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion //Events

        #region Properties

        /// <summary>
        /// Gets or sets whether the view of this presenter is enabled.
        /// </summary>
        public bool IsEnabled
        {
            get { return this.isEnabled; }
            set { this.SetAndNotify(ref this.isEnabled, value, "IsEnabled"); }
        }

        /// <summary>
        /// Gets or sets whether the view of this presenter is visible.
        /// </summary>
        public bool IsVisible
        {
            get { return this.isVisible; }
            set { this.SetAndNotify(ref this.isVisible, value, "IsVisible"); }
        }

        /// <summary>
        /// Gets whether a notified value changed since the last <see cref="ClearIsDirtyFlag"/>.
        /// </summary>
        public bool IsDirty
        {
            get { return this.isDirty; }
            protected set { this.SetAndNotify(ref this.isDirty, value, "IsDirty"); }
        }

        /// <summary>
        /// Gets or sets the result of the last validation.
        /// </summary>
        public bool IsValidated
        {
            get { return this.isValidated; }
            set { this.SetAndNotify(ref this.isValidated, value, "IsValidated"); }
        }

        /// <summary>
        /// Gets or sets whether the view shows this presenter read-only.
        /// </summary>
        public bool IsReadOnly
        {
            get { return this.isReadOnly; }
            set { this.SetAndNotify(ref this.isReadOnly, value, "IsReadOnly"); }
        }

        /// <summary>
        /// Gets or sets the UI mode (normal or PSV auto-handler).
        /// </summary>
        public PresenterModes PresenterMode
        {
            get { return this.presenterMode; }
            set { this.SetAndNotify(ref this.presenterMode, value, "PresenterMode"); }
        }

        /// <summary>
        /// Gets or sets the callback that shows a text in the log window.
        /// </summary>
        public Action<string> ShowLog { get; set; }

        /// <summary>
        /// Gets the user's configuration access level (one instance shared by all presenters).
        /// </summary>
        public ConfigurationAccessLevel ConfigurationAccessLevel
        {
            get
            {
                lock (AccessLevelLock)
                {
                    // The test is inside the lock, so two first readers cannot each create an
                    // instance. Every presenter gets the same object.
                    if (sharedAccessLevel == null)
                    {
                        sharedAccessLevel = new ConfigurationAccessLevel();
                    }

                    return sharedAccessLevel;
                }
            }
        }

        #endregion //Properties

        #region Methods

        /// <summary>
        /// The notification callback given to each <see cref="ChangeNotifier{T}"/>: marks the presenter
        /// dirty and raises PropertyChanged for the property named in the expression.
        /// </summary>
        /// <param name="property">Lambda naming the property, e.g. <c>() => this.Name</c>.</param>
        protected void NotifyAction(Expression<Func<object>> property)
        {
            // Set before PropertyChanged is raised, so handlers of the event already read IsDirty
            // as true. Only changes routed through here set the flag; the base properties above go
            // through SetAndNotify and leave it alone.
            this.IsDirty = true;
            this.PropertyChanged.Notify(property);
        }

        /// <summary>
        /// Raises PropertyChanged for the given property name.
        /// </summary>
        /// <param name="propertyName">The property name.</param>
        protected void OnPropertyChanged(string propertyName)
        {
            // Copied to a local so an unsubscribe on another thread, between the null test and the
            // call, cannot leave a null delegate to invoke.
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Raises PropertyChanged for every public property of this presenter.
        /// </summary>
        public void NotifyAll()
        {
            // GetType gives the runtime type, so the public properties of the derived presenter
            // are notified as well, not only those declared here.
            foreach (PropertyInfo property in this.GetType().GetProperties())
            {
                this.OnPropertyChanged(property.Name);
            }
        }

        /// <summary>
        /// Resets <see cref="IsDirty"/>.
        /// </summary>
        public void ClearIsDirtyFlag()
        {
            this.IsDirty = false;
        }

        private void SetAndNotify<T>(ref T field, T value, string propertyName)
        {
            // Equal values return without an event, so a repeated set raises nothing. This also
            // keeps IsDirty from raising again when it is already true.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            this.OnPropertyChanged(propertyName);
        }

        #endregion //Methods
    }
}
