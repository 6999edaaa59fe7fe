// The caller's part: puts role services and one workflow with two reminders into the ADI database
// stand-in, starts a broadcasting ReminderEngine, prints what it raises and, on Enter, acknowledges
// the pending reminders and stops.
using System;
using System.Text;
using System.Threading;
using Elneto.WorkflowManager;
using Quabetro.INSITE.ClassAdi;

const string Server = "localhost", Well = "Well 1", Run = "Run 1", Workflow = "Driller-Cementing";
string[] reminders = { "Check mud weight", "Inspect shakers" };

using (var adi = new AdiDB(true))
{
    adi.Initialize(Server);
    Put(adi, "Roles Services", "RoleServices", "RoleServices",
        "<ArrayOfMachineRoleService><MachineRoleService><MachineName>" + Environment.MachineName + "</MachineName>" +
        "<ListOfMachineRolesServices><RoleService><Role>Driller</Role><Service>Cementing</Service></RoleService>" +
        "</ListOfMachineRolesServices></MachineRoleService></ArrayOfMachineRoleService>");
    Put(adi, "Workflows", Workflow, "ReminderTask", @"<MajorTask><Activities>
  <WorkflowActivity><ActivityName>Check mud weight</ActivityName><ActivityId>1</ActivityId>
    <ReminderStartTimeMilitary>6</ReminderStartTimeMilitary><ReminderFrequencyHours>4</ReminderFrequencyHours></WorkflowActivity>
  <WorkflowActivity><ActivityName>Inspect shakers</ActivityName><ActivityId>2</ActivityId>
    <ReminderStartTimeMilitary>8</ReminderStartTimeMilitary><ReminderFrequencyHours>12</ReminderFrequencyHours></WorkflowActivity>
</Activities></MajorTask>");
}

var engine = new ReminderEngine(Server, Well, Run, true);
int acknowledged = 0;
engine.ReminderBroadcast += r =>
{
    Console.WriteLine("Reminder: " + r.DescriptiveTextForPresentation + (r.UserAck == 0 ? ", unacknowledged" : ", acknowledged by " + r.UserName));
    if (r.UserAck != 0)
        Interlocked.Increment(ref acknowledged);
};
engine.NextRunTimeChangedBroadcast += p => Console.WriteLine("Next run time of " + p.ActivityName + ": " + p.NextRunTime);

foreach (var name in reminders)
    Console.WriteLine(name + " next runs at " + engine.GetNextRunTime(Workflow, name));
Console.WriteLine("Press Enter to acknowledge the pending reminders and stop.");
Console.ReadLine();

var pending = engine.UnacknowledgedRemindersInParticipatingWorkflows;
foreach (var r in pending)
{
    engine.WriteWfNotify(new ReminderNotification
    {
        WorkflowName = r.WorkflowName, ReminderName = r.ReminderName, ActivityId = r.ActivityId, ComponentGuid = r.ComponentGuid,
        UserAck = 1, UserName = Environment.UserName, ComputerName = Environment.MachineName, AckTime = DateTime.Now
    }, false);
}
// Each notice is written about a second after the one before it.
SpinWait.SpinUntil(() => acknowledged >= pending.Count, TimeSpan.FromSeconds(3 + 2 * pending.Count));
engine.Dispose();

static void Put(AdiDB adi, string recordName, string description, string label, string xml)
{
    using (var ds = new AdiDataSet(adi, recordName, description, AdiDataSet.OpenMode.READ_WRITE_EXISTING_OR_NEW))
    using (var privateData = new AdiPrivateData(ds))
    {
        ds.Well = Well;
        ds.Run = Run;
        byte[] data = Encoding.UTF8.GetBytes(xml);
        if (!ds.Open() || !privateData.Write(label, data, (uint)data.Length, 0, true))
            throw new InvalidOperationException("Cannot write " + recordName + " / " + description);
    }
}
