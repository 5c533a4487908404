// Stands in for Windows Workflow Foundation 3 (System.Workflow.ComponentModel.dll, System.Workflow.Activities.dll):
// the activity tree the code walks, no runtime.
using System.Collections.ObjectModel;
using System.Workflow.ComponentModel;

namespace System.Workflow.ComponentModel
{
    /// <summary>
    /// Creates the Sale_Order business entity definition on the shared test database and checks the
    /// managers that read and change it. It covers the data entities the entity is made of, field
    /// settings and sort order, each user's list layout, field defaults, form controls, the
    /// extension component and saved query filters. The constructor runs before every test and
    /// clears the process-wide manager caches. It creates the two data entities and business entity
    /// BE01 only when Sale_Order is missing, then looks up their IDs afresh. Tests that need more
    /// build it under their own business entity ID (BE32, BE35 to BE40), because the database and
    /// BE01 stay from test to test.
    /// </summary>
    public class Activity
    {
        public string Name { get; set; }
        public CompositeActivity Parent { get; internal set; }
    }

    public class CompositeActivity : Activity
    {
        public CompositeActivity() { Activities = new ActivityCollection(this); }
        public ActivityCollection Activities { get; }
    }

    public sealed class ActivityCollection : Collection<Activity>
    {
        readonly CompositeActivity owner;
        internal ActivityCollection(CompositeActivity owner) { this.owner = owner; }

        protected override void InsertItem(int index, Activity item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
        }
    }
}

namespace System.Workflow.Activities
{
    public class SequentialWorkflowActivity : CompositeActivity { }
    public class IfElseActivity : CompositeActivity { }
    /// <summary>
    /// This class has an empty body in this stub, whereas the library's IfElseBranchActivity also
    /// carries a Condition property.
    /// </summary>
    public class IfElseBranchActivity : CompositeActivity { }
}
