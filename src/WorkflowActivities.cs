using System.Workflow.ComponentModel;

namespace Pelleren.SqlServer
{
    // The workflow designer's step activities, named in XOML as ns0:流程节点 and ns0:审批节点
    // (xmlns:ns0="clr-namespace:Pelleren.SqlServer;Assembly=Pelleren.SqlServer").
    public class 流程节点 : Activity
    {
    }

    public class 审批节点 : Activity
    {
    }
}
