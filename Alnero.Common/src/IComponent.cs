/*
 * Contract for components that are started with Init and stopped with Shutdown.
 */
namespace Alnero.Common
{
  public interface IComponent
  {
    void Init();
    void Shutdown();
  }
}
