// Part of the Visual Studio stand-in (stubs/VisualStudio; Visual Studio itself cannot run here).
// StandIn: base of the stand-in's automation objects. Its Proxy is a transparent proxy that passes
// for any of Visual Studio's COM interfaces (EnvDTE, CommandBars, OLE.Interop) and calls the
// public member of the same name on the object, the way a late-bound COM call would.
namespace Wellavan.Afterburner.Stubs.VisualStudio
{
    using System;
    using System.Reflection;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Messaging;
    using System.Runtime.Remoting.Proxies;

    public abstract class StandIn
    {
        private object proxy;

        /// <summary>The object as the add-in sees it.</summary>
        public object Proxy
        {
            get
            {
                if (proxy == null)
                {
                    proxy = new StandInProxy(this).GetTransparentProxy();
                }
                return proxy;
            }
        }

        /// <summary>The stand-in object behind a proxy handed out.</summary>
        public static StandIn Of(object proxy)
        {
            return proxy as StandIn ?? ((StandInProxy)RemotingServices.GetRealProxy(proxy)).Target;
        }

        private class StandInProxy : RealProxy, IRemotingTypeInfo
        {
            private readonly StandIn target;

            public StandInProxy(StandIn target)
                : base(typeof(MarshalByRefObject))
            {
                this.target = target;
            }

            public StandIn Target
            {
                get { return target; }
            }

            public string TypeName
            {
                get { return target.GetType().FullName; }
                set { }
            }

            public bool CanCastTo(Type fromType, object o)
            {
                return fromType.IsInterface || fromType.IsInstanceOfType(target);
            }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                object[] args = call.Args;
                for (int i = 0; i < args.Length; ++i)
                {
                    // Type.Missing (an optional argument left out) reaches the member as null.
                    if (args[i] == Missing.Value)
                    {
                        args[i] = null;
                    }
                }
                MethodInfo method = null;
                foreach (MethodInfo candidate in target.GetType().GetMethods())
                {
                    if (candidate.Name == call.MethodName && candidate.GetParameters().Length == args.Length)
                    {
                        method = candidate;
                    }
                }
                if (method == null)
                {
                    return new ReturnMessage(new NotImplementedException(target.GetType().Name + "." + call.MethodName), call);
                }
                try
                {
                    object result = method.Invoke(target, args);
                    StandIn standIn = result as StandIn;
                    return new ReturnMessage(standIn != null ? standIn.Proxy : result, args, args.Length, call.LogicalCallContext, call);
                }
                catch (TargetInvocationException e)
                {
                    return new ReturnMessage(e.InnerException, call);
                }
            }
        }
    }
}
