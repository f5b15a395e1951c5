/*
 * Wraps the profiler sample calls behind ENABLE_PROFILER, so without that symbol every call to the
 * four methods, including the calls inside Sample, is left out at the call site. The method bodies
 * here are empty. Sample pairs a begin with an end through a using block, and ReportElapsedTime
 * starts a stopwatch when it is created and stops it on Dispose.
 */
using System;
using System.Diagnostics;

namespace LansaLix
{
    public static class ProfilingUtils
    {
        // Usage Examples:
        //     ProfilingUtils.BeginSample( "MyMethod" );
        //     ProfilingUtils.EndSample();
        //
        //     using ( new ProfilingUtils.Sample( "MyMethod" ) ) { ... }
        [Conditional( "ENABLE_PROFILER" )]
        public static void BeginSample( string name, string data = "" )
        {
        }
        
        [Conditional( "ENABLE_PROFILER" )]
        public static void BeginSample( string name, UnityEngine.Object context )
        {
        }

        [Conditional( "ENABLE_PROFILER" )]
        public static void EndSample()
        {
        }
        
        [Conditional( "ENABLE_PROFILER" )]
        public static void EndSample( string name, string data = "" )
        {
        }

        /// <summary>
        /// A struct, so a using block over it needs no heap allocation; Dispose calls the
        /// parameterless EndSample whichever constructor began the sample.
        /// </summary>
        public struct Sample : IDisposable
        {
            public Sample( string name, string data = "" )
            {
                ProfilingUtils.BeginSample( name, data );
            }            
            
            public Sample( string name, UnityEngine.Object context )
            {
                ProfilingUtils.BeginSample( name, context );
            }

            public void Dispose()
            {
                ProfilingUtils.EndSample();
            }
        }
        
        public class ReportElapsedTime : IDisposable
        {
            private readonly string _name;
            /// <summary>
            /// Timing starts at field initialization, which runs before the constructor body.
            /// </summary>
            private readonly Stopwatch _sw = Stopwatch.StartNew();
            
            public ReportElapsedTime( string name )
            {
                _name = name;
            }
            
            public void Dispose()
            {
                _sw.Stop();
            }
        }
    }
}
