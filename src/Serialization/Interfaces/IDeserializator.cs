/*
 * An asynchronous contract that produces a sequence of reference-type entities.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Launcher.Core.Serialization.Interfaces
{
    public interface IDeserializator<T> where T : class
    {
        Task<IEnumerable<T>> DeserializeAsync();
    }
}
