// Stand-in for the maker's client library (Kodomo.Access), written from its callers.
using System.Collections.Generic;

namespace Kodomo.Access.BranchStock
{
    // Both cross the LAN as DataContractJsonSerializer JSON: public get/set properties only.
    public sealed class StockQuery
    {
        public string Text { get; set; }
    }

    public sealed class StockSearchReply
    {
        public List<StockRow> Rows { get; set; }
    }

    public sealed class StockRow
    {
        public string BranchName { get; set; }
        public string Code { get; set; }
        public string Barcode { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public decimal Quantity { get; set; }
    }
}
