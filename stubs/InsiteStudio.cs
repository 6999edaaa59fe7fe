// Stand-in for Elneto.InsiteStudio, the maker's workflow studio, which cannot be had here: the model
// types that the workflow model names, and the role services of each machine, read from the
// "Roles Services" / "RoleServices" data set of the ADI database as the XML of a
// List<MachineRoleService> under the private-data label "RoleServices".
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Quabetro.INSITE.ClassAdi;

namespace Elneto.InsiteStudio
{
    public enum ActivityProgressAndError { NotStarted, InProgress, Completed, Error }

    public enum UserLogicalChoice { None, Yes, No }

    public class DependentActivity
    {
    }

    public class ActivityAlert
    {
    }

    public class TaskApplication
    {
        public const string DefaultCommentMessage = "Enter comments here.";
    }

    public class RoleService
    {
        public string Role { get; set; }
        public string Service { get; set; }
    }

    public class MachineRoleService
    {
        public string MachineName { get; set; }
        public List<RoleService> ListOfMachineRolesServices { get; set; } = new List<RoleService>();
    }
}

namespace Elneto.InsiteStudio.InsiteStudioControls
{
    public static class RoleWorkflowTreeViewFunctionality
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<MachineRoleService>));

        /// <summary>hasError, and no list, where the server, the data set or its role services cannot be read.</summary>
        public static void RetrieveListOfMachineRoleServiceFromDatabase(string server, string well, string run,
            out List<MachineRoleService> machineRoleServices, out bool hasError, object lockObject)
        {
            machineRoleServices = null;
            hasError = true;
            lock (lockObject)
            using (var adi = new AdiDB(true))
            using (var ds = new AdiDataSet(adi, "Roles Services", "RoleServices", AdiDataSet.OpenMode.READ_ONLY))
            using (var privateData = new AdiPrivateData(ds))
            {
                ds.Well = well;
                ds.Run = run;
                byte[] buffer = new byte[0];
                uint size = 0, time = 0;
                if (!adi.Initialize(server) || !ds.Open() || !privateData.Read("RoleServices", ref buffer, 0, 0, ref size, ref time))
                    return;
                buffer = new byte[size];
                privateData.Read("RoleServices", ref buffer, size, 0, ref size, ref time);
                try
                {
                    machineRoleServices = (List<MachineRoleService>)Serializer.Deserialize(new MemoryStream(buffer));
                    hasError = false;
                }
                catch (System.InvalidOperationException)
                {
                }
            }
        }
    }
}
