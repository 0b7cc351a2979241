/*
 * A repository whose single extra method takes no input and returns nothing.
 */
namespace MiveNo.Data.Access.Base.Repositories
{
    public interface IGeneralRepository: IRepository
    {
        void CallApocMonitorKernel();
    }
}
