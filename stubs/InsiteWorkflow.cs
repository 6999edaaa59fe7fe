// Stand-in for Elneto.InsiteStudio.InsiteWorkflow, the maker's workflow loader, which cannot be had
// here. A workflow is stored in the ADI database in the data set "Workflows" / "Role-Service" of its
// well and run, as the XML of its ReminderTask, a MajorTask, under the private-data label
// "ReminderTask"; the stored XML keeps each activity's ActivityName. It is built into src/, since
// the MajorTask it loads is that library's.
using System.IO;
using System.Xml.Serialization;
using Elneto.WorkflowManager;
using Quabetro.INSITE.ClassAdi;

namespace Elneto.InsiteStudio
{
    public class InsiteWorkflow
    {
        private static readonly XmlSerializer Serializer = CreateSerializer();

        public MajorTask ReminderTask { get; private set; }

        /// <summary>False where no workflow is stored for that role and service.</summary>
        public bool Initialize(AdiDB adi, string well, string run, string role, string service)
        {
            using (var ds = new AdiDataSet(adi, "Workflows", role + "-" + service, AdiDataSet.OpenMode.READ_ONLY))
            using (var privateData = new AdiPrivateData(ds))
            {
                ds.Well = well;
                ds.Run = run;
                byte[] buffer = new byte[0];
                uint size = 0, time = 0;
                if (!ds.Open() || !privateData.Read("ReminderTask", ref buffer, 0, 0, ref size, ref time))
                    return false;
                buffer = new byte[size];
                privateData.Read("ReminderTask", ref buffer, size, 0, ref size, ref time);
                ReminderTask = (MajorTask)Serializer.Deserialize(new MemoryStream(buffer));
                return true;
            }
        }

        /// <summary>ActivityName is [XmlIgnore] on WorkflowActivity; the stored workflow carries it.</summary>
        private static XmlSerializer CreateSerializer()
        {
            var overrides = new XmlAttributeOverrides();
            overrides.Add(typeof(WorkflowActivity), "ActivityName", new XmlAttributes());
            return new XmlSerializer(typeof(MajorTask), overrides);
        }
    }
}
