/*
 * Measures elapsed time with the Windows high-resolution performance counter. Call Start, then
 * Stop, then read Duration once, because reading it clears the running flag and later reads return
 * 0.
 */
using System;

using System.Runtime.InteropServices;

public class HiPerfTimer
{

    [DllImport("Kernel32.dll")]
    private static extern bool QueryPerformanceCounter(
        out long lpPerformanceCount);

    [DllImport("Kernel32.dll")]
    private static extern bool QueryPerformanceFrequency(
        out long lpFrequency);

    private long startTime, stopTime;
    private long freq;
    private bool isPlaying = false;

    public HiPerfTimer()
    {
        startTime = 0;
        stopTime = 0;

        // The frequency is counts per second; if the counter is unavailable, the timer cannot be
        // built.
        if (QueryPerformanceFrequency(out freq) == false)
        {
            throw new System.NotSupportedException();
        }
    }

    public void Start()
    {
        isPlaying = true;
        QueryPerformanceCounter(out startTime);
    }

    public void Stop()
    {
        if (isPlaying)
        {
            QueryPerformanceCounter(out stopTime);
        }
    }

    public double Duration
    {
        get
        {
            if (isPlaying)
            {
                isPlaying = false;
                // The count difference over the frequency gives seconds, e.g. 3,000,000 counts at
                // 10,000,000 per second is 0.3 s, or 300 through Duration_ms.
                return (double)(stopTime - startTime) / (double)freq;
            }
            else
                return 0;
        }
    }

    public double Duration_ms
    {
        get
        {
            return Duration * 1000;
        }
    }
}
