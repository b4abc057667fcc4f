/*
 * Binds BepInEx config entries with a display order and keeps setters in step with them through
 * SettingChanged subscriptions. Each BindToProperty call pushes the current value right away and
 * returns a disposable that unsubscribes. When DefaultDispose is already assigned at binding time,
 * that disposable is also handed to it, so the handlers are removed when that component is
 * destroyed.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimPrecisionMove;

public static class ConfigExtensions
{
    public static DisposeOnDestroy DefaultDispose;

    public static ConfigEntry<T> Bind<T>(this ConfigFile config, string section, string key, T defaultValue, string description, int order)
    {
        // The order travels as a tag object on the description, and the null acceptable-value
        // range allows any value.
        return config.Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description, null, new ConfigurationManagerAttributes
        {
            Order = order
        }));
    }

    public static IDisposable BindToProperty<TSetting>(this ConfigEntry<TSetting> configEntry, Action<TSetting> setter)
    {
        EventHandler onSettingChanged = delegate {
            setter(configEntry.Value);
        };

        configEntry.SettingChanged += onSettingChanged;
        setter(configEntry.Value);

        var disposable = new ActionDisposable(() => configEntry.SettingChanged -= onSettingChanged);

        if (DefaultDispose != null)
        {
            DefaultDispose.Add(disposable);
        }
        return disposable;
    }

    public static IDisposable BindToProperty<TSetting>(this ConfigEntry<TSetting> configEntry, Action<TSetting> setter, Func<TSetting> getter, Action<Action> subEvent, Action<Action> unsubEvent)
    {
        // Both handlers share this flag. A property change writes configEntry.Value, which raises
        // SettingChanged; the flag makes onSettingChanged return instead of calling setter and
        // echoing the change back.
        bool isUpdating = false; // Prevent recursive updates

        // Handle changes in the config entry
        EventHandler onSettingChanged = (sender, args) =>
        {
            if (isUpdating) return;
            isUpdating = true;
            setter(configEntry.Value);
            isUpdating = false;
        };

        // Handle changes in the property
        Action onPropertyChanged = () =>
        {
            if (isUpdating) return;
            isUpdating = true;
            configEntry.Value = getter();
            isUpdating = false;
        };
        subEvent(onPropertyChanged);
        configEntry.SettingChanged += onSettingChanged;

        // Initial synchronization
        setter(configEntry.Value);

        var disposable = new ActionDisposable(() =>
        {
            configEntry.SettingChanged -= onSettingChanged;
            unsubEvent(onPropertyChanged);
        });

        if (DefaultDispose != null)
        {
            DefaultDispose.Add(disposable);
        }

        return disposable;
    }

    private class ActionDisposable : IDisposable
    {
        private Action _dispose;

        public ActionDisposable(Action dispose)
        {
            _dispose = dispose;
        }

        public void Dispose()
        {
            // Clearing the delegate after the first call makes repeated Dispose calls do nothing.
            _dispose?.Invoke();
            _dispose = null;
        }
    }
}
