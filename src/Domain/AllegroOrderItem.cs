/*
 * One line of a stored marketplace order, holding its line id, offer, SKU, ordered quantity,
 * linked OrderItemId and a Sent flag.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Allegro.Domain;

public class AllegroOrderItem : BaseEntity
{
    public int AllegroOrderId { get; set; }

    public string LineItemId { get; set; }

    public int OrderItemId { get; set; }
    
    public string OfferId { get; set; }

    public string Sku { get; set; }

    public int QuantityOrdered { get; set; }

    public bool Sent { get; set; }
}
