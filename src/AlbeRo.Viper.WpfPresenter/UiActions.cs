/*
 * Keeps a static map from UiAction to a delegate and runs the registered delegate on UiDispatcher
 * when asked. Both the dispatcher and the action must be set first, or Execute returns null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using AlbeRo.Logger;

namespace AlbeRo.Viper.WpfPresenter
{
    public static class UiActions
    {
        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private static Dictionary<UiAction, Func<object, object>> actionMap = new Dictionary<UiAction, Func<object, object>>();
        public static Dispatcher UiDispatcher { get; set; }

        public static void Set(UiAction type, Func<object, object> action)
        {
            if (actionMap.ContainsKey(type))
                actionMap[type] = action;
            else
                actionMap.Add(type, action);
        }

        public static object Execute(UiAction type, object o = null)
        {
            if (UiDispatcher == null)
            {
                Logger.Info("UI dispatcher not set. Cannot execute action");
                return null;
            }

            if (actionMap.ContainsKey(type) && actionMap[type] != null)
            {
                // Invoke blocks until the action has run on the dispatcher thread with o as its
                // single argument, then returns the action's result.
                return UiDispatcher.Invoke(actionMap[type], new object[] { o });
            }

            return null;
        }
    }
}
