/*
 * Clears the spool queue of a named Windows printer through winspool. It opens a printer handle
 * and calls EnumJobs once to learn the buffer size. It then allocates unmanaged memory, reads the
 * JOB_INFO_1 records and sends each job a cancel, or a delete if the cancel fails. The buffer and
 * the handle are released in finally blocks. An exception is swallowed and the count reached so
 * far is returned.
 */
using System.Runtime.InteropServices;
namespace BatchPrintCN
{
    public static class PrinterQueue
    {
        /// <summary>
        /// EnumJobs is asked for at most 99 jobs starting at position 0.
        /// </summary>
        const uint JOB_CONTROL_CANCEL = 3, JOB_CONTROL_DELETE = 5, MAX_JOBS = 99;
        /// <summary>
        /// Field order must match the native JOB_INFO_1 layout so PtrToStructure reads each record
        /// correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct JobInfo1
        {
            public uint JobId;
            [MarshalAs(UnmanagedType.LPWStr)] public string pPrinterName, pMachineName, pUserName, pDocument, pDatatype, pStatus;
            public uint Status, Priority, Position, TotalPages, PagesPrinted;
            public SystemTime Submitted;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct SystemTime
        {
            public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        }
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string pPrinterName, out nint phPrinter, nint pDefault);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EnumJobs(nint hPrinter, uint firstJob, uint noJobs, uint level, nint pJob, uint cbBuf, out uint pcbNeeded, out uint pcReturned);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool SetJob(nint hPrinter, uint jobId, uint level, nint pJob, uint command);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(nint hPrinter);
        /// <summary>删除打印机上的所有打印作业，返回处理数量。</summary>
        public static int CancelAllJobs(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName)) return 0;
            if (!OpenPrinter(printerName, out nint h, nint.Zero)) return 0;
            int done = 0;
            try
            {
                // Size probe with no buffer: only the required byte count in need matters, and its
                // false return is ignored.
                EnumJobs(h, 0, MAX_JOBS, 1, nint.Zero, 0, out uint need, out _);
                if (need == 0) return 0;
                var buf = Marshal.AllocHGlobal((int)need);
                try
                {
                    // The second call fills buf and reports how many records it holds in count.
                    if (!EnumJobs(h, 0, MAX_JOBS, 1, buf, need, out need, out uint count)) return 0;
                    int sz = Marshal.SizeOf(typeof(JobInfo1));
                    for (uint i = 0; i < count; i++)
                    {
                        // Records sit back to back, so record i starts at buf + i * sz.
                        var ji = (JobInfo1)Marshal.PtrToStructure(nint.Add(buf, (int)(i * sz)), typeof(JobInfo1))!;
                        // Because || short-circuits, delete is tried only when cancel fails;
                        // either success counts the job.
                        if (SetJob(h, ji.JobId, 0, nint.Zero, JOB_CONTROL_CANCEL)
                                || SetJob(h, ji.JobId, 0, nint.Zero, JOB_CONTROL_DELETE))
                            done++;
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            catch { /* 取消失败不影响后续 */ }
            finally { ClosePrinter(h); }
            return done;
        }
    }
}
