/*
 * The word-level client that the accessors share: opening, closing, status reporting, and reading
 * or writing count 16-bit words from an address, in both synchronous and asynchronous forms.
 */
using System;
using System.Threading.Tasks;

namespace Garretor.Comms.CCLink
{
    internal interface ICCLinkClient
    {
        Accessors.CCLinkClientStatus Status { get; }
        event EventHandler<Accessors.CCLinkClientStatus> StatusChanged;

        void Close();
        [Obsolete("请使用OpenAsync")]
        bool Open();

        Task<bool> OpenAsync();
        CCLinkReadResult ReadData(Comms.Accessors.CCLinkAddress address, short count);
        Task<CCLinkReadResult> ReadDataAsync(Comms.Accessors.CCLinkAddress address, short count);
        CCLinkWriteResult WriteData(Comms.Accessors.CCLinkAddress address, short[] data);
        Task<CCLinkWriteResult> WriteDataAsync(Comms.Accessors.CCLinkAddress address, short[] data);
    }
}
