// Stand-in for the maker's client library (Kodomo.Access), written from its callers.
using System.Collections.Generic;

namespace Kodomo.Access.Transfers
{
    /// <summary>Identifies the caller (account, business, branch, device) to the transfers server.</summary>
    public sealed class TransferContext
    {
        public string AccountId { get; set; }
        public string BusinessId { get; set; }
        public string BusinessName { get; set; }
        public string BranchId { get; set; }
        public string BranchName { get; set; }
        public string DatabaseId { get; set; }
        public string DeviceId { get; set; }
        public int Generation { get; set; }
    }

    /// <summary>A transfer between two branches. Status: draft, pending_send, en_transito, recibido_parcial, …</summary>
    public sealed class TransferDocument
    {
        public string Id { get; set; }
        public string BusinessId { get; set; }
        public string FromBranchId { get; set; }
        public string ToBranchId { get; set; }
        public string Status { get; set; }
        public string ReturnOfTransferId { get; set; }
        /// <summary>ISO 8601 text.</summary>
        public string CreatedUtc { get; set; }
        public List<TransferLine> Lines { get; set; }
        /// <summary>The server's change number of this document (the sync cursor).</summary>
        public long Sequence { get; set; }
    }

    public sealed class TransferLine
    {
        /// <summary>Clave, or barcode when the product has no clave: how the receiving branch finds it.</summary>
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public decimal Quantity { get; set; }
        public decimal ReceivedQuantity { get; set; }
    }

    /// <summary>Receives a transfer fully or in part: what arrived of each product.</summary>
    public sealed class TransferReceiptRequest
    {
        public string DocumentId { get; set; }
        public string ReceiptId { get; set; }
        public List<TransferReceiptLine> Lines { get; set; }
    }

    public sealed class TransferReceiptLine
    {
        public string ProductCode { get; set; }
        public decimal ReceivedQuantity { get; set; }
    }
}
