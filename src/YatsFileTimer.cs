namespace YATS 
{
    /// <summary>
    /// This class uses DLL imports to provide precise timing.
    /// </summary>
    /// <remarks>
    /// <para>
    /// To use this class you need to use the appropriate getTime prodcedure
    /// natively in your existing source, e.g. 
    /// 
    /// long lTime;
    /// YatsFileTimer.GetTime(out lTime);
    /// 
    /// </para>
    /// </remarks>
    public class YatsFileTimer 
    {
			
        [System.Runtime.InteropServices.DllImport("Kernel32.dll", CallingConvention=System.Runtime.InteropServices.CallingConvention.Winapi)]
        static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        [System.Runtime.InteropServices.DllImport("Kernel32.dll", CallingConvention=System.Runtime.InteropServices.CallingConvention.Winapi)]
        static extern bool QueryPerformanceFrequency(out long lpFrequency);

        [System.Runtime.InteropServices.DllImport("Kernel32.dll", CallingConvention=System.Runtime.InteropServices.CallingConvention.Winapi)]
        static extern int GetTickCount();
    
        [System.Runtime.InteropServices.DllImport("Kernel32.dll", CallingConvention=System.Runtime.InteropServices.CallingConvention.Winapi)]
        static extern void GetSystemTimeAsFileTime(out System.Runtime.InteropServices.ComTypes.FILETIME lpSystemTimeAsFileTime);

        static long m_ReferenceCounter;
        static System.Runtime.InteropServices.ComTypes.FILETIME m_ReferenceFileTime;
        static long m_Frequency;
        static long m_TickCount;

        static YatsFileTimer() 
        {
            QueryPerformanceFrequency(out m_Frequency);
            QueryPerformanceCounter(out m_ReferenceCounter);
            GetSystemTimeAsFileTime(out m_ReferenceFileTime);
            // Sets the next resynchronisation about 10 seconds ahead.
            m_TickCount = GetTickCount() + 10000;
        }

        static void SimplisticSynchronize() 
        {
            QueryPerformanceCounter(out m_ReferenceCounter);
            GetSystemTimeAsFileTime(out m_ReferenceFileTime);
            m_TickCount = GetTickCount() + 10000;
        }

        /// <summary>
        /// Returns the current time
        /// </summary>
        /// <remarks>
        /// Ticks are 100-nanoseconds.
        /// </remarks>
        /// <param name="performanceCounter">
        /// The actual performace counter used in the calculation.
        /// </param>
        /// <returns>
        /// The system time as file time ticks, refined by the performance counter.
        /// </returns>
        public static long GetTime(out long performanceCounter) 
        {
            performanceCounter = 0;
            // GetTickCount wraps after about 49.7 days; comparing the 32-bit difference keeps the
            // deadline right across the wrap.
            if ((int)(GetTickCount() - m_TickCount) > 0) 
            {
                SimplisticSynchronize();
            }
            long counter;
            if (!QueryPerformanceCounter(out counter)) 
            {
                // Something bad happened, assume the call is not reliable and fallback
                // to the lower resolution, but hopefully safer call.
                return System.DateTime.Now.ToFileTime();
            }
            performanceCounter = counter;

            long counts = counter - m_ReferenceCounter;
            // Elapsed counts are turned into 100 ns ticks with rounding, e.g. 3000000 counts at 10
            // MHz give 3000000 ticks, 0.3 s.
            long ticks = (long) ((double)counts / m_Frequency * 10000000 + 0.5);
            // Joins the two 32-bit FILETIME halves; the low half is cast to uint so it is not
            // sign-extended.
            long time = ((long)m_ReferenceFileTime.dwHighDateTime << 32) + (uint)m_ReferenceFileTime.dwLowDateTime;
            return time + ticks;
        }
					
    }
}
