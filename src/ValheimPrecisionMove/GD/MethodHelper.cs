/*
 * Looks up a non-public instance method by name once, at construction, and caches its MethodInfo
 * so later calls skip the lookup. Each generic variant fixes the return type and up to four
 * argument types. It boxes the arguments into an object array for MethodInfo.Invoke and casts the
 * boxed result back to Return. The instance passed to Invoke must be of the looked-up type or
 * derive from it.
 */
using System;

namespace CydaTor
{
    public abstract class BaseMethodHelper
    {
        public BaseMethodHelper(Type type, string name)
        {
            // Public and static methods are not matched. If no method has this name, methodInfo
            // stays null and Invoke then throws; a name with several overloads makes GetMethod
            // throw instead.
            methodInfo = type.GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        }

        public System.Reflection.MethodInfo methodInfo;
    }
    public class MethodHelper : BaseMethodHelper
    {
        public MethodHelper(Type type, string name) : base(type, name)
        {
        }

        public void Invoke(object instance)
        {
            methodInfo.Invoke(instance, Array.Empty<object>());
        }
    }
    public class MethodHelper<Return> : BaseMethodHelper
    {
        public MethodHelper(Type type, string name) : base(type, name)
        {
        }

        public Return Invoke(object instance)
        {
            // The cast unboxes or downcasts the object returned by reflection, so Return must
            // match the method's actual return type.
            return (Return)methodInfo.Invoke(instance, Array.Empty<object>());
        }
    }
    public class MethodHelper<Return, T1> : BaseMethodHelper
    {
        public MethodHelper(Type type, string name) : base(type, name)
        {
        }

        public Return Invoke(object instance, T1 t1)
        {
            return (Return)methodInfo.Invoke(instance, new object[1]
            {
                t1
            });
        }
    }
    public class MethodHelper<Return, T1, T2> : BaseMethodHelper
    {
        public MethodHelper(Type type, string name) : base(type, name)
        {
        }

        public Return Invoke(object instance, T1 t1, T2 t2)
        {
            return (Return)methodInfo.Invoke(instance, new object[2]
            {
                t1, t2
            });
        }
    }
    public class MethodHelper<Return, T1, T2, T3> : BaseMethodHelper
    {
        public MethodHelper(Type type, string name) : base(type, name)
        {
        }

        public Return Invoke(object instance, T1 t1, T2 t2, T3 t3)
        {
            return (Return)methodInfo.Invoke(instance, new object[3]
            {
                t1, t2, t3
            });
        }
    }
    public class MethodHelper<Return, T1, T2, T3, T4> : BaseMethodHelper
    {
        public MethodHelper(Type type, string name) : base(type, name)
        {
        }

        public Return Invoke(object instance, T1 t1, T2 t2, T3 t3, T4 t4)
        {
            return (Return)methodInfo.Invoke(instance, new object[4]
            {
                t1, t2, t3, t4
            });
        }
    }
}
