/*
 * Tests for ReminderEngine that set up roles and reminder schedules by writing XML into stored
 * records with AdiDB, then drive engines and check what they compute, raise and save. Each test
 * builds engines with broadcasting on or off and attaches queues to their ReminderBroadcast and
 * NextRunTimeChangedBroadcast events. It then posts notices through WriteWfNotify. Results that
 * arrive off the test thread are polled with WaitFor. Each test instance gets its own server name,
 * so records stored by one test are not seen by another.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using Elneto.WorkflowManager;
using Quabetro.INSITE.ClassAdi;
using Xunit;

// Tests run one at a time, so their timed waits and the example's faked clock do not slow one another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ReminderEngineTests
{
    /// <summary>
    /// Workflow names have the form Role-Service, because PutRoles splits them at the hyphen. Most
    /// tests give Mine to this machine and Theirs to "RIG-2".
    /// </summary>
    private const string Well = "Well 1", Run = "Run 1", Mine = "Driller-Cementing", Theirs = "Geologist-Logging";
    private static readonly string Me = Environment.MachineName;
    /// <summary>
    /// Midnight of the next day, which is the expected next run for a reminder that starts at hour
    /// 0 and repeats every 24 hours.
    /// </summary>
    private static readonly DateTime Tomorrow = DateTime.Today.AddDays(1);
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets a fresh name.
    /// </summary>
    private readonly string _server = "test-" + Guid.NewGuid();

    [Fact]
    public void StartArmsEachEnabledReminderOfEveryWorkflowOnlyWhenBroadcasting()
    {
        PutRoles((Me, Mine), ("RIG-2", Theirs));
        // Tuples are (name, start hour, frequency hours, enabled).
        PutWorkflow(Mine, ("Unset frequency", 0, -1, true), ("Unset start", -1, 24, true), ("No frequency", 0, 0, true),
            ("Check mud weight", 0, 24, true), ("Inspect shakers", 0, 12, true), ("Disabled", 0, 1, false));
        PutWorkflow(Theirs, ("Log gamma", 0, 24, true));

        // An engine that does not broadcast arms nothing, so even a valid reminder reads MinValue.
        using (var listening = new ReminderEngine(_server, Well, Run, false))
            Assert.Equal(DateTime.MinValue, listening.GetNextRunTime(Mine, "Check mud weight"));

        using var engine = new ReminderEngine(_server, Well, Run, true);
        Assert.Equal(Tomorrow, engine.GetNextRunTime(Mine, "Check mud weight"));
        // Starting at 0 and repeating every 12 hours gives slots at 00:00 and 12:00. At 09:30 the
        // next run is 12:00 today, and at 15:00 it is midnight tomorrow.
        Assert.Equal(DateTime.Now.Hour < 12 ? DateTime.Today.AddHours(12) : Tomorrow, engine.GetNextRunTime(Mine, "Inspect shakers"));
        Assert.Equal(DateTime.MinValue, engine.GetNextRunTime(Mine, "Disabled"));
        Assert.Equal(DateTime.MinValue, engine.GetNextRunTime(Mine, "No frequency"));
        // Log gamma belongs to a workflow given to RIG-2, yet it is still armed here.
        Assert.Equal(Tomorrow, engine.GetNextRunTime(Theirs, "Log gamma"));
    }

    [Fact]
    public void StartWithNoServerNameDoesNothingAndThrowsNothing()
    {
        // An empty server name is expected to leave the engine inert rather than throw.
        using var engine = new ReminderEngine("", Well, Run, true);

        Assert.Equal(DateTime.MinValue, engine.GetNextRunTime(Mine, "Check mud weight"));
        Assert.Empty(engine.LoadUnacknowledgedReminders());
    }

    [Fact]
    public void NextRunTimeIsTheStoredOneAndMinValueWhereNoneIsStored()
    {
        // Fifty reminders store more than the serialiser's first buffer holds.
        PutRoles((Me, Mine));
        // Each reminder is enabled, starts at hour 0 and repeats every 24 hours, so the fiftieth
        // should read Tomorrow.
        PutWorkflow(Mine, Enumerable.Range(1, 50).Select(i => ("Reminder " + i, 0, 24, true)).ToArray());
        using var engine = new ReminderEngine(_server, Well, Run, true);

        Assert.Equal(Tomorrow, engine.GetNextRunTime(Mine, "Reminder 50"));
        // Unknown reminder names and unknown workflow names both fall back to MinValue.
        Assert.Equal(DateTime.MinValue, engine.GetNextRunTime(Mine, "Unknown"));
        Assert.Equal(DateTime.MinValue, engine.GetNextRunTime("Unknown-Workflow", "Reminder 1"));
    }

    [Fact]
    public void DueNoticeIsRaisedByEachEngineOfThisMachineListedOnceAndSaved()
    {
        PutRoles((Me, Mine), ("RIG-2", Theirs));
        var raised = new ConcurrentQueue<ReminderNotification>();
        var heard = new ConcurrentQueue<ReminderNotification>();
        var nextRunTimes = new ConcurrentQueue<NextRunTimeProperties>();
        // Only the broadcaster reports next run times here. The listener just records what it
        // raises.
        using var broadcaster = Engine(true, raised, nextRunTimes);
        using var listener = Engine(false, heard);
        var due = Notice(Mine, "Check mud weight");
        due.NextRunTime = DateTime.Today.AddHours(14);
        var elsewhere = Notice(Theirs, "Log gamma");

        // The same notice is posted twice. It is raised twice but listed once. The Theirs notice
        // is listed but raised by neither engine.
        broadcaster.WriteWfNotify(due, false);
        broadcaster.WriteWfNotify(due, false);
        broadcaster.WriteWfNotify(elsewhere, false);

        // The list should hold two entries, the duplicate counted once.
        Assert.True(WaitFor(() => broadcaster.UnacknowledgedReminders.Count == 2 && heard.Count == 2));
        Assert.Equal(new[] { due.ComponentGuid, elsewhere.ComponentGuid }, broadcaster.UnacknowledgedReminders.Select(r => r.ComponentGuid));
        Assert.Equal(2, raised.Count);
        // The text ends with the due time as dd-MMM-yy HH:00:00.
        Assert.All(raised.Concat(heard), r => Assert.Matches(@"^Check mud weight was due at \d\d-\w{3}-\d\d \d\d:00:00$", r.DescriptiveTextForPresentation));
        // The broadcaster's next run time event carries the NextRunTime set on the notice.
        Assert.Equal(new NextRunTimeProperties(Mine, "Check mud weight", due.NextRunTime), nextRunTimes.First());
        using var later = new ReminderEngine(_server, Well, Run, false);
        // The list is saved off the test thread, so a fresh engine polls until it reads both
        // entries.
        Assert.True(WaitFor(() => later.LoadUnacknowledgedReminders().Count == 2));
    }

    [Fact]
    public void AcknowledgementTakesOnlyItsOwnReminderOffTheListAndIsRaised()
    {
        PutRoles((Me, Mine));
        var raised = new ConcurrentQueue<ReminderNotification>();
        using var engine = Engine(true, raised);
        var due = Notice(Mine, "Check mud weight");
        engine.WriteWfNotify(due, false);
        Assert.True(WaitFor(() => engine.UnacknowledgedReminders.Count == 1));

        // An acknowledgement (UserAck 1) whose guid matches no listed reminder must leave the list
        // unchanged.
        engine.WriteWfNotify(Notice(Mine, "Check mud weight", 1), false);
        var acknowledgement = Notice(Mine, "Check mud weight", 1);
        // Reusing the due notice's guid is what makes this acknowledgement match that reminder.
        acknowledgement.ComponentGuid = due.ComponentGuid;
        acknowledgement.UserName = "driller";
        engine.WriteWfNotify(acknowledgement, false);

        Assert.True(WaitFor(() => raised.Any(r => r.UserName == "driller")));
        Assert.Empty(engine.UnacknowledgedReminders);
        using var later = new ReminderEngine(_server, Well, Run, false);
        Assert.Empty(later.LoadUnacknowledgedReminders());
    }

    [Fact]
    public void RefreshRearmsFromTheStoredWorkflowAndAnswersWithTheNewNextRunTime()
    {
        PutRoles((Me, Mine));
        PutWorkflow(Mine, ("Check mud weight", 0, 24, true));
        var nextRunTimes = new ConcurrentQueue<NextRunTimeProperties>();
        using var broadcaster = Engine(true, new ConcurrentQueue<ReminderNotification>());
        using var listener = Engine(false, new ConcurrentQueue<ReminderNotification>(), nextRunTimes);
        Assert.Equal(Tomorrow, listener.GetNextRunTime(Mine, "Check mud weight"));

        // The stored start moves to 23:00. The notice posted with refresh set to true makes the
        // engines reread it.
        PutWorkflow(Mine, ("Check mud weight", 23, 24, true));
        listener.WriteWfNotify(Notice(Mine, "Check mud weight"), true);

        var expected = DateTime.Today.AddHours(23);
        // If 23:00 today is less than a minute away, the next slot is tomorrow. For example, at
        // 22:59:30 the expected time is 23:00 tomorrow.
        if (expected <= DateTime.Now.AddMinutes(1))
            expected = expected.AddDays(1);
        // Wait until the listener reports a next run time, then expect exactly one.
        Assert.True(WaitFor(() => !nextRunTimes.IsEmpty));
        Assert.Equal(new NextRunTimeProperties(Mine, "Check mud weight", expected), nextRunTimes.Single());
    }

    [Fact]
    public void UnacknowledgedRemindersLoadWholeInALaterEngineAndFilterToThisMachine()
    {
        PutRoles((Me, Mine), ("RIG-2", Theirs));
        using var broadcaster = Engine(true, new ConcurrentQueue<ReminderNotification>());
        // Twenty notices alternate between Mine and Theirs. Posting one more saves the whole list
        // of 21.
        broadcaster.UnacknowledgedReminders = Enumerable.Range(0, 20).Select(i => Notice(i % 2 == 0 ? Mine : Theirs, "Reminder " + i)).ToList();
        broadcaster.WriteWfNotify(Notice(Mine, "Check mud weight"), false);

        using var later = new ReminderEngine(_server, Well, Run, false);
        Assert.True(WaitFor(() => later.LoadUnacknowledgedReminders().Count == 21));
        Assert.Equal(broadcaster.UnacknowledgedReminders.Select(r => r.ComponentGuid), later.UnacknowledgedReminders.Select(r => r.ComponentGuid));
        // Ten even-numbered notices plus Check mud weight make the 11 entries in this machine's
        // workflows.
        Assert.Equal(11, later.UnacknowledgedRemindersInParticipatingWorkflows.Count);
        Assert.All(later.UnacknowledgedRemindersInParticipatingWorkflows, r => Assert.Equal(Mine, r.WorkflowName));
    }

    [Fact]
    public void RoleServicesChangeArmsAndRaisesTheWorkflowGivenToThisMachineAndNotTheOneTakenAway()
    {
        PutRoles((Me, Mine));
        PutWorkflow(Theirs, ("Log gamma", 0, 24, true));
        var raised = new ConcurrentQueue<ReminderNotification>();
        using var engine = Engine(true, raised);
        Assert.Equal(DateTime.MinValue, engine.GetNextRunTime(Theirs, "Log gamma"));

        // The roles swap, so this machine now has Theirs, and the engine must arm Log gamma
        // without being restarted.
        PutRoles(("RIG-2", Mine), (Me, Theirs));
        Assert.True(WaitFor(() => engine.GetNextRunTime(Theirs, "Log gamma") == Tomorrow));
        // Both notices are listed, but only the one in the workflow now held by this machine is
        // raised.
        engine.WriteWfNotify(Notice(Mine, "Check mud weight"), false);
        engine.WriteWfNotify(Notice(Theirs, "Log gamma"), false);

        Assert.True(WaitFor(() => !raised.IsEmpty));
        Assert.Equal(new[] { "Log gamma" }, raised.Select(r => r.ReminderName));
        Assert.Equal(2, engine.UnacknowledgedReminders.Count);
    }

    [Fact]
    public void DisposedEngineHearsNoMoreNoticesAndLeavesTheOthersListening()
    {
        PutRoles((Me, Mine));
        var heard = new ConcurrentQueue<ReminderNotification>();
        var heardAfterDispose = new ConcurrentQueue<ReminderNotification>();
        // This engine is not in a using statement because the test disposes it explicitly before
        // anything is posted.
        var disposed = Engine(true, heardAfterDispose);
        using var poster = Engine(false, heard);
        disposed.Dispose();

        poster.WriteWfNotify(Notice(Mine, "Check mud weight"), false);

        Assert.True(WaitFor(() => !heard.IsEmpty));
        // This pause lets any late event reach the disposed engine before checking that none did.
        Thread.Sleep(500);
        Assert.Empty(heardAfterDispose);
    }

    /// <summary>
    /// Builds an engine for this test's server. Its raised notices go to one queue, and its next
    /// run times go to another when one is given.
    /// </summary>
    private ReminderEngine Engine(bool broadcastReminders, ConcurrentQueue<ReminderNotification> raised, ConcurrentQueue<NextRunTimeProperties> nextRunTimes = null)
    {
        var engine = new ReminderEngine(_server, Well, Run, broadcastReminders);
        engine.ReminderBroadcast += raised.Enqueue;
        if (nextRunTimes != null)
            engine.NextRunTimeChangedBroadcast += nextRunTimes.Enqueue;
        return engine;
    }

    private static ReminderNotification Notice(string workflow, string reminderName, ushort userAck = 0)
    {
        // Each notice gets a fresh guid, so notices never match one another unless a test copies
        // the guid across.
        return new ReminderNotification { WorkflowName = workflow, ReminderName = reminderName, UserAck = userAck, ComponentGuid = Guid.NewGuid().ToString() };
    }

    private static bool WaitFor(Func<bool> condition)
    {
        // Returns false after 20 seconds. The callers assert on the result, so a timeout fails the
        // test instead of hanging it.
        return SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(20));
    }

    private void PutRoles(params (string Machine, string Workflow)[] roles)
    {
        // Writes one MachineRoleService entry per pair. The workflow's text before the hyphen
        // becomes the Role and the text after it becomes the Service.
        Put("Roles Services", "RoleServices", "RoleServices", "<ArrayOfMachineRoleService>" + string.Concat(roles.Select(r =>
            "<MachineRoleService><MachineName>" + r.Machine + "</MachineName><ListOfMachineRolesServices><RoleService><Role>" +
            r.Workflow.Split('-')[0] + "</Role><Service>" + r.Workflow.Split('-')[1] + "</Service></RoleService></ListOfMachineRolesServices></MachineRoleService>")) +
            "</ArrayOfMachineRoleService>");
    }

    private void PutWorkflow(string workflow, params (string Name, int StartHour, int FrequencyHours, bool Enabled)[] reminders)
    {
        // Activity ids are numbered from 1 in the order given.
        Put("Workflows", workflow, "ReminderTask", "<MajorTask><Activities>" + string.Concat(reminders.Select((r, i) =>
            "<WorkflowActivity><ActivityName>" + r.Name + "</ActivityName><ActivityId>" + (i + 1) + "</ActivityId><ReminderStartTimeMilitary>" +
            r.StartHour + "</ReminderStartTimeMilitary><ReminderFrequencyHours>" + r.FrequencyHours + "</ReminderFrequencyHours><ReminderEnabled>" +
            (r.Enabled ? "true" : "false") + "</ReminderEnabled></WorkflowActivity>")) + "</Activities></MajorTask>");
    }

    private void Put(string recordName, string description, string label, string xml)
    {
        using var adi = new AdiDB(true);
        using var ds = new AdiDataSet(adi, recordName, description, AdiDataSet.OpenMode.READ_WRITE_EXISTING_OR_NEW) { Well = Well, Run = Run };
        using var privateData = new AdiPrivateData(ds);
        byte[] data = Encoding.UTF8.GetBytes(xml);
        // The && chain stops at the first step that fails, and the assertion then fails the test.
        Assert.True(adi.Initialize(_server) && ds.Open() && privateData.Write(label, data, (uint)data.Length, 0, true));
    }
}
