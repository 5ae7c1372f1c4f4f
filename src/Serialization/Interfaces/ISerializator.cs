/*
 * An asynchronous contract for writing entities. T is contravariant, so a serializer for a base
 * type can serve derived types.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Launcher.Core.Serialization.Interfaces
{
    public interface ISerializator<in T> where T : class
    {
        /// <summary>
        ///     Serializes provided entities.
        /// </summary>
        /// <param name="entities">Entities to be serialized</param>
        Task SerializeAsync(IEnumerable<T> entities);
    }
}
