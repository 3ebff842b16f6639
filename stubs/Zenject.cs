// Stand-in for the parts of Zenject that the layer names: the host's frame loop calls ITickable.Tick itself.
using System;

namespace Zenject
{
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Field | AttributeTargets.Property)]
    public class InjectAttribute : Attribute
    {
    }

    public interface ITickable
    {
        void Tick();
    }
}
