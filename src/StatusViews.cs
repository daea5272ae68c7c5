/*
 * Holds a plain row for the status panel (name, state and dot brush) and a reply contract that
 * reads a numeric id.
 */
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelsaFen
{
    /// <summary>One dot of the realm status panel.</summary>
    public class ServiceRow
    {
        public string Name { get; set; }
        public string State { get; set; }
        public Brush Dot { get; set; }
    }

    [DataContract]
    class SupportReply { [DataMember(Name = "id")] public long Id; }
}
