/*
 * Contract whose single method creates and returns an Autofac dependency-injection container.
 */
using Autofac;

namespace NetConnectors.Interfaces
{
    public interface IContainerBuilder
    {
        IContainer Create();
    }//interface
}
