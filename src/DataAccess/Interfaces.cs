// Pelleren.DataAccess: the manager interfaces. The managers name them in their base lists; nothing calls through them.
namespace Pelleren.DataAccess
{
    /// <summary>
    /// Declares no members, like every interface in this namespace, so a class gains no obligations
    /// by listing it and a cast to it exposes nothing callable.
    /// </summary>
    public interface IBizColumnManager
    { }

    public interface IBizContext
    { }

    public interface IBizDataManager
    { }

    public interface IBizEntityUIManager
    { }

    public interface IBizInstance
    { }

    public interface IBizQueryManager
    { }

    public interface IBizflowActionManager
    { }

    public interface IBizflowInstanceManager
    { }

    public interface IBizflowManager
    { }

    public interface IBizflowRightManager
    { }

    public interface IDataColumnManager
    { }

    public interface IDataEntityManager
    { }

    public interface IDatabaseManager
    { }

    public interface IExtendComponentManager
    { }

    public interface ILogManager
    { }

    public interface IMessageSendManager
    { }

    public interface IOfficeflowActionManager
    { }

    public interface IOfficeflowInstanceManager
    { }

    public interface IOfficeflowManager
    { }

    public interface IQuerySolutionManager
    { }

    public interface IRefDocManager
    { }

    public interface IRoleRightManager
    { }

    /// <summary>
    /// Empty like the rest; a type check against it succeeds only for classes that list it in their
    /// base list, since matching members never satisfy a C# interface.
    /// </summary>
    public interface ISysColumn
    { }

    public interface ISysParaManager
    { }

    public interface ITriggerManager
    { }

    public interface IUserManager
    { }

    public interface IUserMessageManager
    { }

    public interface IWorkFlowManager
    { }

    public interface IWorkflowActionManager
    { }

    public interface IWorkflowInstanceManager
    { }

    public interface IWorkflowRightManager
    { }

    /// <summary>
    /// T appears in no member, so ITreeManager&lt;A&gt; and ITreeManager&lt;B&gt; are distinct,
    /// unrelated interfaces that one class may implement side by side.
    /// </summary>
    public interface ITreeManager<T>
    { }
}
