/*
 * Writes lifecycle-misuse messages to the engine log, naming the type by its short Name: repeated
 * dispose and missing instance as errors, destruction without dispose as a warning.
 */
using System;
using UnityEngine;

namespace IXRANEX
{
    /// <summary>
    /// Shared log messages for misuse of the objects' lifecycle.
    /// </summary>
    public static class VMDebug
    {
        public static void ErrorInstanceMultipleDispose(Type type)
        {
            Debug.LogError($"{type.Name}: instance disposed more than once.");
        }

        public static void InstanceDestroyedWithoutDispose(Type type)
        {
            Debug.LogWarning($"{type.Name}: instance destroyed without Dispose; disposing it now.");
        }

        public static void InstanceDoesntExist(Type type)
        {
            Debug.LogError($"{type.Name}: instance doesn't exist.");
        }
    }
}
