/*
 * Holds one hot-key assignment: an ActionDelegate to run, a HostContext Modifiers value, a KeyCode
 * and an on/off flag. Each property stores whatever it is given, without checks. Nothing here
 * listens for keys or invokes the action; the class only carries these values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Valnorio.Windows;

public sealed class HotKeyBinding
{
    /// <summary>
    /// Defaults to the first action until assigned.
    /// </summary>
    private ActionDelegate action;

    private HostContext modifiers;

    private KeyCode key;

    /// <summary>
    /// Starts false, so a new binding is off until IsEnabled is set.
    /// </summary>
    private bool isEnabled;

    public ActionDelegate Action
    {
        get
        {
            return action;
        }
        set
        {
            action = value;
        }
    }

    public HostContext Modifiers
    {
        get
        {
            return modifiers;
        }
        set
        {
            modifiers = value;
        }
    }

    public KeyCode Key
    {
        get
        {
            return key;
        }
        set
        {
            key = value;
        }
    }

    public bool IsEnabled
    {
        get
        {
            return isEnabled;
        }
        set
        {
            isEnabled = value;
        }
    }
}
