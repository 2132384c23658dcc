/*
 * Contract for components that expose a single parameterless `Update` call.
 */
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.Facade.Facades
{
    public interface IInterfaceUpdater
    {
        void Update();
    }
}
