/*
 * Estimates machine-wide CPU usage as a percentage by adding up the processor time of every
 * running process on a background thread. InitCpu starts that thread, which rewrites CpuUsage once
 * per updateInterval. Update runs on the main thread, reads that shared field and copies
 * acceptable readings into _lasCpuUsage. OnDestroy aborts the thread.
 */
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Thread = System.Threading.Thread;

public class CPUCounter : MonoBehaviour
{
    [Header("Output")]
    public float CpuUsage;

    [Header("Settings")]
    [Tooltip("In which interval should the CPU usage be updated?")]
    [SerializeField]
    private float updateInterval = 1;
    [Tooltip("The amount of physical CPU cores")]
    [SerializeField]
    private int processorCount;

    private Thread _cpuThread;
    private float  _lasCpuUsage;

    private bool _cpuWasInitialized;

    public void InitCpu()
    {
        Application.runInBackground = true;

        // A background thread does not keep the process alive on exit, and below-normal priority
        // keeps it from competing with the game's own threads.
        _cpuThread = new Thread(UpdateCPUUsage) {IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal};
        _cpuThread.Start();


        _cpuWasInitialized = true;
    }

    private void OnValidate()
    {
        // For example, 8 reported processors give 4; integer division drops any remainder.
        processorCount = SystemInfo.processorCount / 2; //hyperthreading
    }


    private void OnDestroy()
    {
        _cpuThread?.Abort();
    }

    private void Update()
    {
        if (!_cpuWasInitialized) return;

        // Skips readings that have not changed since the last accepted one.
        if (Mathf.Approximately(_lasCpuUsage, CpuUsage))
            return;

        // Readings outside 0 to 100 leave _lasCpuUsage at its last accepted value.
        if (CpuUsage < 0 || CpuUsage > 100) return;


        _lasCpuUsage = CpuUsage;
    }

    private void UpdateCPUUsage()
    {
        var prevTotalProcessorTime = new System.TimeSpan(0);


        while (true)
        {
            var totalProcessorTime = new System.TimeSpan(0);

            // Processes that exit between samples drop out of the sum, so the total can shrink and
            // the computed usage can go negative.
            totalProcessorTime = Process.GetProcesses().Aggregate(totalProcessorTime,
                                                                   (current, process) =>
                                                                       current + GetProcessorTime(process));
            var cpuElapsedTime = totalProcessorTime - prevTotalProcessorTime;

            prevTotalProcessorTime = totalProcessorTime;

            // Example: 2 s of new CPU time over a 1 s interval with processorCount 4 gives 100 * 2
            // / 1 / 4 = 50.
            CpuUsage = 100 * (float) cpuElapsedTime.TotalSeconds / updateInterval / processorCount;

            // Converts the interval to whole milliseconds; for example, 0.25 gives 250.
            Thread.Sleep(Mathf.RoundToInt(updateInterval * 1000));
        }
    }

    private static System.TimeSpan GetProcessorTime(Process process)
    {
        // Processes that deny access or have exited contribute no time.
        try
        {
            return process.TotalProcessorTime;
        }
        catch (System.Exception)
        {
            return System.TimeSpan.Zero;
        }
    }
}
