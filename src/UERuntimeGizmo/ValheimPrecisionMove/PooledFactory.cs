/*
 * Recycles instances through a last-in, first-out stack. Get reuses the most recently released
 * instance before asking the subclass to create one, and runs OnGet on every handout. Release runs
 * OnRelease and then pushes the instance back.
 */
using System.Collections.Generic;

namespace ValheimPrecisionMove;

public abstract class PooledFactory<TInterface, TConcrete> where TConcrete : class, TInterface
{
    private readonly Stack<TConcrete> _pool = new();

    protected abstract TConcrete CreateInstance();
    protected abstract void OnGet(TConcrete instance);
    protected abstract void OnRelease(TConcrete instance);

    public TInterface Get()
    {
        TConcrete instance;

        if (_pool.Count > 0)
        {
            instance = _pool.Pop();
        }
        else
        {
            // Use the subclass to decide what to create
            instance = CreateInstance();
        }

        OnGet(instance);
        return instance;
    }

    public void Release(TInterface item)
    {
        // Items that are not TConcrete are ignored and never reach the pool.
        if (item is TConcrete concrete)
        {
            OnRelease(concrete);
            _pool.Push(concrete);
        }
    }
}
