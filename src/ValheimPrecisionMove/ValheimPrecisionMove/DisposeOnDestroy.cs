/*
 * Collects disposables and disposes each non-null one, in the order added, when Unity destroys the
 * component; null entries are accepted and skipped.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimPrecisionMove;

public class DisposeOnDestroy : MonoBehaviour
{
    List<IDisposable> disposables = new List<IDisposable>();

    internal void OnDestroy()
    {
        foreach (var disposable in disposables)
        {
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }
    }

    public void Add(IDisposable disposable)
    {
        disposables.Add(disposable);
    }
}
