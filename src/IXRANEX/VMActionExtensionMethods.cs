using System;
using Newtonsoft.Json;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace IXRANEX
{
    /// <summary>
    /// Helpers that run delegates so that an exception is logged instead of propagating, and that
    /// report duplicate subscribers.
    /// </summary>
    public static class VMActionExtensionMethods
    {

	    /// <summary>
	    /// Invokes an Action in a wrapper try-cactch statement so that errors of Action
	    /// do not break program execution.
	    /// </summary>
	    /// <param name="action"></param>
	    public static void TryInvoke(this Action action)
	    {
		    try
		    {
			    // A null action throws a NullReferenceException here, which is caught and logged
			    // the same way as an exception inside the callback.
			    action();
		    }
		    catch (Exception e)
		    {
			    // Only the first exception is logged, and any subscribers after the one that threw
			    // are not invoked.
			    Debug.LogError("TryInvoke: exception caught " + e.Message + " " 
			                   + Environment.NewLine + " " + e.StackTrace);
		    }
	    }

	    /// <summary>
	    /// Invokes an Action<t1> in a wrapper try-cactch statement so that errors of Action<t1>
	    /// do not break program execution.
	    /// </summary>
	    /// <param name="action"></param>
	    /// <param name="t">Parameter of Action<t1></param>
	    /// <typeparam name="T"></typeparam>
	    public static void TryInvoke<T>(this Action<T> action, T t)
	    {
		    try
		    {
			    action(t);
		    }
		    catch (Exception e)
		    {
			    Debug.LogError("TryInvoke: exception caught " + e.Message + " "
			                   + Environment.NewLine + " " + e.StackTrace);
		    }
	    }
	    
	    /// <summary>
	    /// Invokes an Action<t1> in a wrapper try-cactch statement so that errors of Action<t1,t2>
	    /// do not break program execution.
	    /// </summary>
	    /// <param name="action"></param>
	    /// <param name="t">Parameter of Action<t1></param>
	    /// <typeparam name="T"></typeparam>
	    public static void TryInvoke<T1, T2>(this Action<T1, T2> action, T1 t1, T2 t2)
	    {
		    try
		    {
			    action(t1, t2);
		    }
		    catch (Exception e)
		    {
			    Debug.LogError("TryInvoke: exception caught " + e.Message + " "
			                   + Environment.NewLine + " " + e.StackTrace);
		    }
	    }

	    /// <summary>
	    /// Invokes an Action<t1> in a wrapper try-cactch statement so that errors of Action<t1,t2,t3>
	    /// do not break program execution.
	    /// </summary>
	    /// <param name="action"></param>
	    /// <param name="t">Parameter of Action<t1></param>
	    /// <typeparam name="T"></typeparam>
	    public static void TryInvoke<T1, T2, T3>(this Action<T1, T2, T3> action, T1 t1, T2 t2, T3 t3)
	    {
		    try
		    {
			    action(t1, t2, t3);
		    }
		    catch (Exception e)
		    {
			    Debug.LogError("TryInvoke: exception caught " + e.Message + " "
			                   + Environment.NewLine + " " + e.StackTrace);
		    }
	    }

	    /// <summary>
	    /// Invokes an Action<t1> in a wrapper try-cactch statement so that errors of Action<t1,t2,t3,t4>
	    /// do not break program execution.
	    /// </summary>
	    /// <param name="action"></param>
	    /// <param name="t">Parameter of Action<t1></param>
	    /// <typeparam name="T"></typeparam>
	    public static void TryInvoke<T1, T2, T3, T4>(this Action<T1, T2, T3, T4> action, T1 t1, T2 t2, T3 t3, T4 t4)
	    {
		    try
		    {
			    action(t1, t2, t3, t4);
		    }
		    catch (Exception e)
		    {
			    Debug.LogError("TryInvoke: exception caught " + e.Message + " "
			                   + Environment.NewLine + " " + e.StackTrace);
		    }
	    }
	    
	    /// <summary>
	    /// Executes CheckHasDuplicates and prints the outcome.
	    /// </summary>
	    /// <param name="thisAction"></param>
	    /// <returns></returns>
	    public static bool CheckHasDuplicatesAndPrint(this Delegate thisAction)
	    {
		    // The boolean result is the same as CheckHasDuplicates; the only addition is that the
		    // report is logged as a warning.
		    return thisAction.CheckHasDuplicates(out _, true);
	    }
	    
	    
	    /// <summary>
	    /// Checks if there are duplicate subscribers in Action.
	    /// </summary>
	    /// <param name="thisAction"></param>
	    /// <returns></returns>
	    public static bool CheckHasDuplicates(this Delegate thisAction, out string logString, bool print = false)
	    {
		    logString = "";
		    try
		    {
			    // Find an action list for this action...
			    Delegate[] dlgs = thisAction.GetInvocationList();

			    int subscriberCount = dlgs.Length;
			    // With one subscriber or none there is nothing to compare against, so the result
			    // is false.
			    if (subscriberCount > 1)
			    {
				    // b. Find duplicates...
				    bool[] ignore = new bool[subscriberCount];
				    
				    for (int dk = 0; dk < subscriberCount; dk++)
				    {
					    ignore[dk] = false;
				    }


				    for (int dk = 0; dk < subscriberCount; dk++)
				    {
					    // Skipping entries already counted means three copies of one handler are
					    // reported once, with a count of 2.
					    if (!ignore[dk])
					    {
						    int dk2 = dk + 1;
						    if (dk2 < subscriberCount)
						    {
							    // Start counting...
							    int duplicatesCount = 0;
							    Delegate current = dlgs[dk];
							    for (; dk2 < subscriberCount; dk2++)
							    {
								    // Compare with the following ones only!
								    // Because the previous ones has been compared with this...
								    Delegate dlg = dlgs[dk2];
								    if (current.Target == dlg.Target && current.Method.Equals(dlg.Method))
								    {
									    ignore[dk2] = true;
									    ++duplicatesCount;
								    }
							    }

							    if (duplicatesCount > 0)
							    {
								    if (logString.Length > 0)
								    {
									    logString += '\n';
								    }
								    logString += string.Format("{0} => {1} - duplicates ({2}) in same Action", current.Target, current.Method, duplicatesCount);
							    }
						    }
					    }
				    }
			    }

			    return logString.Length > 0;

		    }
		    catch (Exception e)
		    {
			    Debug.LogError("CheckHasDuplicates: exception caught " + e.Message + " "
			                   + Environment.NewLine + " " + e.StackTrace);
		    }
		    finally
		    {
			    // Runs even after an exception, so any partial report built before the failure is
			    // still printed.
			    if (print && logString.Length > 0)
			    {
				    Debug.LogWarning(logString);
			    }
		    }

		    return logString.Length > 0;
	    }
	    
	    
    }
}
