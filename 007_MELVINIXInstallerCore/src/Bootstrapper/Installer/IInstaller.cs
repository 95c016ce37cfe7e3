using System.Threading.Tasks;

namespace Bootstrapper.Installer
{
    public interface IInstaller
    {
        Task<ErrorCode> Run();
    }
}
