using System;
using System.IO;
using System.Linq;
using System.Threading;
using Jalvaro.Integration;
using PrilaRio.DNAFusion;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvaroService.Tests
{
    /// <summary>
    /// A fresh database (the schema with the sample rows of stubs/), queue folder and fake
    /// elevator system for one test, with the service run on them as Program runs it.
    /// </summary>
    internal sealed class TestSite : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "jalvaro-test-" + Guid.NewGuid().ToString("N"));
        public readonly FakeElevator Elevator = new FakeElevator();
        public JalvaroIntegrationService Service;

        /// <summary>
        /// Unless prepared is false, the service has been built once, so the database is up to
        /// date, and the interface points at the fake elevator system.
        /// </summary>
        public TestSite(bool prepared = true)
        {
            // What an earlier test's service left unsent at its stop is not this test's.
            while (Msmq.EventsToSend.TryTake(out _) || Msmq.StatusToSend.TryTake(out _))
            {
            }
            Directory.CreateDirectory(Folder);
            AppDomain.CurrentDomain.SetData("DataDirectory", Folder);
            Environment.SetEnvironmentVariable("JALVARO_QUEUES", Path.Combine(Folder, "queues"));
            Environment.SetEnvironmentVariable("DNAFUSION_SEED", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.sql"));
            if (prepared)
            {
                new JalvaroIntegrationService();
                Sql("UPDATE [Jalvaro.Settings] SET [Port] = @p0, [ReportPort] = @p1, [RetrySeconds] = 1", Elevator.Port, Elevator.ReportPort);
            }
        }

        public int Sql(string sql, params object[] args)
        {
            using (var db = Dna.DNAFusionDB())
            {
                return db.Database.ExecuteSqlCommand(sql, args);
            }
        }

        public T Scalar<T>(string sql, params object[] args)
        {
            using (var db = Dna.DNAFusionDB())
            {
                return db.Database.SqlQuery<T>(sql, args).First();
            }
        }

        public void Start()
        {
            Service = new JalvaroIntegrationService();
            Service.Start();
            WaitFor(() => Elevator.Connections > 0, "the service to connect");
        }

        /// <summary>
        /// Drops a command into the command queue the way the access-control system sends it.
        /// </summary>
        public void Command(string messageType, string parameters)
        {
            var folder = Path.Combine(Folder, "queues", "oo.jalvaro.cmds");
            var name = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "." + name), $"{{\"Params\":{parameters},\"MessageType\":\"{messageType}\"}}");
            File.Move(Path.Combine(folder, "." + name), Path.Combine(folder, name + ".json"));
        }

        /// <summary>
        /// The messages in one of the service's queues, oldest first.
        /// </summary>
        public string[] Messages(string queue)
        {
            var folder = Path.Combine(Folder, "queues", queue);
            return Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => f).Select(File.ReadAllText).ToArray() : new string[0];
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 20)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                    throw new TimeoutException($"Waited {seconds} s for {what}");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Service?.Stop().Wait();
            Elevator.Dispose();
        }
    }
}
