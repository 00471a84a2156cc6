/*
 * Makes an IMessage from a type name. It first tries a cached or registered factory. Next it tries
 * a public parameterless constructor of a type found by that name in the loaded assemblies.
 * Failing both, it returns a DynamicMessage that carries the name. Reflected constructors are
 * stored as factories in the shared map, so later calls skip the reflection.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

namespace Messaging
{
    public delegate IMessage MessageInstantiateFunction();

    public static class MessageTypeManager
    {
        private static Dictionary<string, MessageInstantiateFunction> __instantiatemap = new Dictionary<string, MessageInstantiateFunction>();
        private static readonly Object[] __emptyobjects = new Object[0];

        public static IMessage GetInstance(string name)
        {
            lock (__instantiatemap)
            {
                {
                    MessageInstantiateFunction func;

                    // The factory is called while the lock is held.
                    if (__instantiatemap.TryGetValue(name, out func))
                        return func();
                }
            }
            Type tp = null;

            // The first assembly in GetAssemblies order that resolves the name wins.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if ((tp=a.GetType(name))!=null)
                    break;
            }

            // DynamicMessage results are not cached, so each call for an unknown name searches the
            // assemblies again. A type that is no message, or has no public parameterless
            // constructor, counts as unknown and is never constructed.
            if (tp==null || !typeof(IMessage).IsAssignableFrom(tp) || tp.GetConstructor(Type.EmptyTypes)==null)
            {
                DynamicMessage dynm=new DynamicMessage();
                
                Base.Log.WriteTrace("Creating DynamicMessage for Type: " + name);
            
                dynm.MessageTypeName=name;

                return dynm;
            }

            ConstructorInfo cons=tp.GetConstructor(Type.EmptyTypes);

            // The closure captures the found constructor, so later calls invoke it directly.
            MessageInstantiateFunction func2=delegate() { return (IMessage)cons.Invoke(__emptyobjects); };

            lock (__instantiatemap)
            {
                // Two threads may both reflect the same name; the later write replaces an equal
                // factory.
                __instantiatemap[name]=func2;
            }
            return func2();            
        }

        public static void RegisterCustomInstantiate(Type tp, MessageInstantiateFunction cb)
        {
            // Keyed by FullName, the name GetInstance looks up. It replaces any earlier factory,
            // including a cached reflected one.
            __instantiatemap[tp.FullName]=cb;
        }

        
    }

}
