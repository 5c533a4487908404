// Stands in for WF3's WorkflowMarkupSerializer (System.Workflow.ComponentModel.dll): builds the activity tree from XOML.
// Only x:Name is read; other attributes and property elements (Type.Property) are not.
using System.Workflow.Activities;
using System.Xml;
using System.Xml.Linq;

namespace System.Workflow.ComponentModel.Serialization
{
    public class WorkflowMarkupSerializer
    {
        const string Wf = "http://schemas.microsoft.com/winfx/2006/xaml/workflow";
        static readonly XName NameAttribute = XName.Get("Name", "http://schemas.microsoft.com/winfx/2006/xaml");

        public object Deserialize(XmlReader reader)
        {
            return Read(XElement.Load(reader));
        }

        static Activity Read(XElement e)
        {
            string ns = e.Name.NamespaceName, name = e.Name.LocalName;
            Type type;
            // This stub maps the workflow namespace only to System.Workflow.Activities, whereas
            // the library also resolves it to System.Workflow.ComponentModel types such as
            // FaultHandlersActivity.
            if (ns == Wf)
                type = typeof(SequentialWorkflowActivity).Assembly.GetType("System.Workflow.Activities." + name, true);
            else if (ns.StartsWith("clr-namespace:"))
            {
                // clr-namespace:N;Assembly=A, the type N.name from assembly A
                string[] p = ns.Substring(14).Split(';');
                type = Type.GetType(p[0] + "." + name + (p.Length > 1 ? ", " + p[1].Substring(p[1].IndexOf('=') + 1) : ""), true);
            }
            else throw new XmlException("Unknown activity type " + e.Name);
            Activity a = (Activity)Activator.CreateInstance(type);
            a.Name = (string)e.Attribute(NameAttribute);
            foreach (XElement c in e.Elements())
                if (!c.Name.LocalName.Contains('.')) ((CompositeActivity)a).Activities.Add(Read(c));
            return a;
        }
    }
}
