/*
 * Forwards timing scopes to an optional profiler, found by type name among the loaded assemblies
 * and bound to two delegates through reflection. Until it is found, Begin returns 0 and End
 * ignores that token, so callers can pair the calls regardless.
 */
using System;

namespace Talsavel.Performance
{
    internal static class ProfileClient
    {
        private delegate long BeginDelegate(string owner, string phase);
        private delegate void EndDelegate(long token);

        private static BeginDelegate sBegin;
        private static EndDelegate sEnd;
        private static int sProbedAssemblyCount = -1;
        private static long sNextProbe;

        internal static long Begin(string owner,string phase)
        {
            try
            {
                if (sBegin==null)
                {
                    long now=DateTime.UtcNow.Ticks;
                    // While unbound, probing runs at most every 10 s. A due time more than 20 s
                    // ahead can only follow a backward clock jump, so the wait is skipped then.
                    if (now<sNextProbe && sNextProbe-now<200000000L) return 0L;
                    sNextProbe=now+100000000L;
                    System.Reflection.Assembly[] assemblies=AppDomain.CurrentDomain.GetAssemblies();
                    // A scan is repeated only when the number of loaded assemblies has changed
                    // since the last scan.
                    if (assemblies.Length==sProbedAssemblyCount) return 0L;
                    for (int index=0;index<assemblies.Length;index++)
                    {
                        Type type=assemblies[index].GetType("Talsavel.LagGuardian.MicrofreezeProfiler",false);
                        if (type==null) continue;
                        System.Reflection.MethodInfo begin=type.GetMethod("BeginScope",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static);
                        System.Reflection.MethodInfo end=type.GetMethod("EndScope",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static);
                        if (begin==null || end==null) continue;
                        // sEnd is bound before sBegin, so End can already forward once Begin
                        // starts returning real tokens.
                        sEnd=(EndDelegate)Delegate.CreateDelegate(typeof(EndDelegate),end);
                        sBegin=(BeginDelegate)Delegate.CreateDelegate(typeof(BeginDelegate),begin);
                        break;
                    }
                    sProbedAssemblyCount=assemblies.Length;
                }
                return sBegin==null?0L:sBegin(owner,phase);
            }
            catch
            {
                // A failure before binding, such as a signature mismatch in CreateDelegate, clears
                // the stored count so the next due probe scans again.
                if (sBegin==null) sProbedAssemblyCount=-1;
                return 0L;
            }
        }

        internal static void End(long token)
        {
            if (token==0L) return;
            try
            {
                EndDelegate end=sEnd;
                if (end!=null) end(token);
            }
            catch
            {
            }
        }
    }
}
