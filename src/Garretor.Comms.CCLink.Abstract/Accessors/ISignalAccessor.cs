/*
 * Defines bit-level access by address, following IDataAccessor but with bool values. It covers
 * single and multiple reads and writes, Force variants of the writes, and Reset, each in blocking
 * and Task forms with the same optional ifWriteAccessRecord flag.
 */
using System.Threading.Tasks;

namespace Garretor.Comms.Accessors
{
    /// <summary>
    /// 信号(位)访问器
    /// </summary>
    /// <typeparam name="TAddress">地址类型</typeparam>
    public interface ISignalAccessor<TAddress>
    {
        ExecuteResult<bool> ReadBool(TAddress address, bool ifWriteAccessRecord = true);
        Task<ExecuteResult<bool>> ReadBoolAsync(TAddress address, bool ifWriteAccessRecord = true);
        ExecuteResult WriteBool(TAddress address, bool value, bool ifWriteAccessRecord = true);
        Task<ExecuteResult> WriteBoolAsync(TAddress address, bool value, bool ifWriteAccessRecord = true);
        ExecuteResult<bool[]> ReadBools(TAddress address, int count, bool ifWriteAccessRecord = true);
        Task<ExecuteResult<bool[]>> ReadBoolsAsync(TAddress address, int count, bool ifWriteAccessRecord = true);
        /// <summary>
        /// This takes a plain bool[], unlike WriteArray's ArraySegment, so writing only part of an
        /// array needs a copy.
        /// </summary>
        ExecuteResult WriteBools(TAddress address, bool[] values, bool ifWriteAccessRecord = true);
        Task<ExecuteResult> WriteBoolsAsync(TAddress address, bool[] values, bool ifWriteAccessRecord = true);
        /// <summary>
        /// The Force variants have the same signatures as WriteBool and WriteBools; only the
        /// implementation sets them apart.
        /// </summary>
        ExecuteResult WriteBoolForce(TAddress address, bool value, bool ifWriteAccessRecord = true);
        Task<ExecuteResult> WriteBoolForceAsync(TAddress address, bool value, bool ifWriteAccessRecord = true);
        ExecuteResult WriteBoolsForce(TAddress address, bool[] values, bool ifWriteAccessRecord = true);
        Task<ExecuteResult> WriteBoolsForceAsync(TAddress address, bool[] values, bool ifWriteAccessRecord = true);
        ExecuteResult Reset(TAddress address, int count, bool value, bool ifWriteAccessRecord = true);
        Task<ExecuteResult> ResetAsync(TAddress address, int count, bool value, bool ifWriteAccessRecord = true);
    }
}
