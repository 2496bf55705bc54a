/*
 * Defines word-level access by address, with each operation in a blocking form and a
 * Task-returning form that share parameters and defaults. Reads return ExecuteResult<T> with the
 * value in Result, while writes return a bare ExecuteResult. Every method takes
 * ifWriteAccessRecord, which is true by default.
 */
using System;
using System.Threading.Tasks;

namespace Garretor.Comms.Accessors
{
    /// <summary>
    /// 数据(字)访问器
    /// </summary>
    /// <typeparam name="TAddress">地址类型</typeparam>
    /// <typeparam name="TValue">字类型</typeparam>
    public interface IDataAccessor<TAddress, TValue>
    {
        ExecuteResult<TValue> Read(TAddress address, bool ifWriteAccessRecord = true);
        Task<ExecuteResult<TValue>> ReadAsync(TAddress address, bool ifWriteAccessRecord = true);
        ExecuteResult Write(TAddress address, TValue value, bool ifWriteAccessRecord = true);
        Task<ExecuteResult> WriteAsync(TAddress address, TValue value, bool ifWriteAccessRecord = true);
        ExecuteResult<TValue[]> ReadArray(TAddress address, int count, bool ifWriteAccessRecord = true);
        Task<ExecuteResult<TValue[]>> ReadArrayAsync(TAddress address, int count, bool ifWriteAccessRecord = true);
        /// <summary>
        /// Taking an ArraySegment lets a caller write part of a larger array without copying it
        /// first.
        /// </summary>
        ExecuteResult WriteArray(TAddress address, ArraySegment<TValue> data, bool ifWriteAccessRecord = true);
        Task<ExecuteResult> WriteArrayAsync(TAddress address, ArraySegment<TValue> data, bool ifWriteAccessRecord = true);
        /// <summary>
        /// By default trailing spaces are trimmed, which pairs with WriteString's default padding
        /// char ' ', so padded text reads back without its padding.
        /// </summary>
        ExecuteResult<string> ReadString(TAddress address, int count, bool isTrimEnd = true, char trimChar = ' ', bool ifWriteAccessRecord = true);
        Task<ExecuteResult<string>> ReadStringAsync(TAddress address, int count, bool isTrimEnd = true, char trimChar = ' ', bool ifWriteAccessRecord = true);
        /// <summary>
        /// count is nullable, and its default of null leaves the length to the implementation.
        /// </summary>
        ExecuteResult WriteString(TAddress address, string str, int? count = null, char paddingChar = ' ', bool ifWriteAccessRecord = true);
        Task<ExecuteResult> WriteStringAsync(TAddress address, string str, int? count = null, char paddingChar = ' ', bool ifWriteAccessRecord = true);
        /// <summary>
        /// Reset takes a start address, a count and one value rather than an array.
        /// </summary>
        ExecuteResult Reset(TAddress address, int count, TValue value, bool ifWriteAccessRecord = true);
        Task<ExecuteResult> ResetAsync(TAddress address, int count, TValue value, bool ifWriteAccessRecord = true);
    }
}
