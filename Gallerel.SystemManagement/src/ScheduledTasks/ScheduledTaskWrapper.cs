/*
 * Runs one request against an external scheduled task by exchanging files with it and waiting for
 * its reply. The caller's command text goes to task.txt in the product's application data folder,
 * and a randomly named .task file in the common application data folder records that folder's
 * path. The registered task named bridafen is then started through the Task Scheduler COM service.
 * The method polls once a second for task.result for up to 30 minutes, reads the reply, removes
 * the result and .task files, and turns replies starting with "error" into exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;

namespace Gallerel.SystemManagement.ScheduledTasks
{
    public static class ScheduledTaskWrapper
    {
        public static string RunTelbeTix(StringBuilder sb, IConfiguration syncConfig)
        {
            //Build schedule path
            var sysTasks = System.IO.Path.Combine(IoUtils.GetApplicationDataFolder(), syncConfig.CompanyPlusProductNamePathEnding());

            //Create dir if needed
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Gallerel\bridafen";
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            //Create task file to contain path to output directory
            var currentTime = DateTime.Now;
            Random rand = new Random((int)currentTime.Ticks);
            // Next has an exclusive upper bound, so ids fall in 10000–31999, and the .task file
            // name is just that number.
            var taskFileId = rand.Next(10000, 32000);
            string taskFileName = taskFileId.ToString();
            string taskFile = folder + Path.DirectorySeparatorChar + taskFileName + ".task";

            var tempSb = new StringBuilder();
            tempSb.AppendLine(sysTasks);
            File.WriteAllText(taskFile, tempSb.ToString());

            //Result file name
            string resultFile = sysTasks + Path.DirectorySeparatorChar + "task.result";
            // A leftover result from an earlier run is removed first; otherwise the wait loop
            // below would find it at once and return stale output.
            if (File.Exists(resultFile))
            {
                File.Delete(resultFile);
            }

            //Create task.txt in sysTasks
            File.WriteAllText(sysTasks + Path.DirectorySeparatorChar + "task.txt", sb.ToString());


            // Trigger the bridafen Drive Scheduler task
            TaskScheduler.ITaskService service;
            service = (TaskScheduler.TaskScheduler)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("0F87369F-A4E5-4CFC-BD3E-73E6154572DD")));
            // Passing Missing for every argument connects to the local machine with the current
            // user's credentials.
            service.Connect(System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
            TaskScheduler.ITaskFolder root = service.GetFolder(@"\");

            TaskScheduler.IRegisteredTask task;
            task = (TaskScheduler.IRegisteredTask)root.GetTask(@"bridafen");

            task.Run(null);


            // Wait for output
            var start = DateTime.Now;
            var waitUntil = start.AddMinutes(30);
            // The loop ends as soon as task.result exists or the 30-minute deadline passes; the
            // check after it tells which one happened.
            while ((!File.Exists(resultFile)) && (DateTime.Compare(DateTime.Now, waitUntil) <= 0))
            {
                System.Threading.Thread.Sleep(1000);
            }
            if (!File.Exists(resultFile))
            {
                throw new Exception("Error - No output from bridafen task");
            }
            string result = File.ReadAllText(resultFile);
            File.Delete(resultFile);
            if (File.Exists(taskFile))
            {
                File.Delete(taskFile);
            }
            // Lower-casing makes the match case-insensitive, so replies such as "Error: x" or
            // "ERROR" both throw with the whole reply as the message.
            if (result.ToLower().StartsWith("error"))
            {
                throw new Exception(result);
            }
            return result;
        }
    }
}
