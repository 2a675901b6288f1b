/*
 * Stores one pairing of a local CategoryId with an Allegro category id and name, scoped by
 * AccountId.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Allegro.Domain;

public class AllegroCategoryMap : BaseEntity
{
    public int AccountId { get; set; }

    public int CategoryId { get; set; }

    public string AllegroCategoryId { get; set; }

    public string AllegroCategoryName { get; set; }
}
