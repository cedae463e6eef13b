using Dapper;
using Kodomo.Access.Transfers;
using AllaLia.Core.Interfaces;

namespace AllaLia.Data.Repositories
{
    public sealed class TransferLocalState
    {
        /// <summary>
        /// null! only silences nullable warnings. These strings stay null at runtime until they are
        /// assigned.
        /// </summary>
        public string AccountId { get; set; } = null!;
        public string BusinessId { get; set; } = null!;
        public string BranchId { get; set; } = null!;
        public string DatabaseId { get; set; } = null!;
        public string DeviceId { get; set; } = null!;
        public int Generation { get; set; }
        public string Epoch { get; set; } = null!;
        public bool Enabled { get; set; }
        public long LocalStockSequence { get; set; }
        public long ServerAckSequence { get; set; }
        public long SyncCursor { get; set; }
        public string BlockedReason { get; set; } = null!;
    }

    public sealed class TransferOutboxEntry
    {
        public string OperationId { get; set; } = null!;
        public string OperationType { get; set; } = null!;
        public string DocumentId { get; set; } = null!;
        public string ReceiptId { get; set; } = null!;
        public string Payload { get; set; } = null!;
        public string PayloadHash { get; set; } = null!;
        public string RequestHash { get; set; } = null!;
        public long LocalSequence { get; set; }
    }

    public sealed class TransferLocalReceipt
    {
        public string Id { get; set; } = null!;
        public string DocumentId { get; set; } = null!;
        public string Payload { get; set; } = null!;
        public string PayloadHash { get; set; } = null!;
        public string Phase { get; set; } = null!;
        public long? LocalSequence { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// No backing field: Payload is decoded against PayloadHash on every read, so repeated
        /// access repeats the decoding and any failure it raises.
        /// </summary>
        public TransferReceiptRequest Request => TransferRepository.Decode<TransferReceiptRequest>(Payload, PayloadHash);
    }
}
