/*
 * Runs every callback in a list in order, handing each the same arguments, and reports any
 * exception to ErrorInformer so one failing callback never stops the ones after it.
 */
using System;
using System.Collections.Generic;
using QuavaVex.Services;

public static class ActionUtil
{
    public static void RunActionList(List<Action> actions)
    {
        // The loop runs over a copy, so a callback that adds to or removes from the list does not
        // break the enumeration; such changes only take effect on the next run.
        foreach (var action in new List<Action>(actions))
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // The error is recorded and the loop moves on to the next callback.
                ErrorInformer.AddException(e);
            }
        }
    }

    public static void RunActionListWithArguments<T>(List<Action<T>> actions, T argument)
    {
        foreach (var action in new List<Action<T>>(actions))
        {
            try
            {
                action(argument);
            }
            catch (Exception e)
            {
                ErrorInformer.AddException(e);
            }
        }
    }

    public static void RunActionListWithArguments<T1, T2, T3>(List<Action<T1, T2, T3>> actions, T1 argument1, T2 argument2, T3 argument3)
    {
        foreach (var action in new List<Action<T1, T2, T3>>(actions))
        {
            try
            {
                action(argument1, argument2, argument3);
            }
            catch (Exception e)
            {
                ErrorInformer.AddException(e);
            }
        }
    }
}
