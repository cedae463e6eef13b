/*
 * Row classes for transfer bookkeeping: per-device sync state with sequence counters and cursor,
 * queued outbound operations with payload and hashes, and local receipts. They hold data only,
 * except TransferLocalReceipt.Request, which decodes the stored payload.
 */
using Dapper;
using Kodomo.Access.Transfers;
using AllaLia.Core.Interfaces;

namespace AllaLia.Data.Repositories
{
    public sealed class TransferLocalState
    {
        public string AccountId { get; set; }
        public string BusinessId { get; set; }
        public string BranchId { get; set; }
        public string DatabaseId { get; set; }
        public string DeviceId { get; set; }
        public int Generation { get; set; }
        public string Epoch { get; set; }
        public bool Enabled { get; set; }
        public long LocalStockSequence { get; set; }
        public long ServerAckSequence { get; set; }
        public long SyncCursor { get; set; }
        public string BlockedReason { get; set; }
    }

    public sealed class TransferOutboxEntry
    {
        public string OperationId { get; set; }
        public string OperationType { get; set; }
        public string DocumentId { get; set; }
        public string ReceiptId { get; set; }
        public string Payload { get; set; }
        public string PayloadHash { get; set; }
        public string RequestHash { get; set; }
        public long LocalSequence { get; set; }
    }

    public sealed class TransferLocalReceipt
    {
        public string Id { get; set; }
        public string DocumentId { get; set; }
        public string Payload { get; set; }
        public string PayloadHash { get; set; }
        public string Phase { get; set; }
        public long? LocalSequence { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// Decoded again from Payload and PayloadHash on every read, and not cached.
        /// </summary>
        public TransferReceiptRequest Request => TransferRepository.Decode<TransferReceiptRequest>(Payload, PayloadHash);
    }
}
