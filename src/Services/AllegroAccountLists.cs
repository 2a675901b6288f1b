/*
 * Holds marketplace account choices as id/name pairs, grouped by category, with error messages
 * collected while loading.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public class AllegroListItem
{
    public AllegroListItem()
    {
    }

    public AllegroListItem(string id, string name)
    {
        Id = id;
        // A null, empty or whitespace name falls back to the id, so ("42", " ") gives Name "42".
        Name = string.IsNullOrWhiteSpace(name) ? id : name;
    }

    public string Id { get; set; }
    public string Name { get; set; }
}

public class AllegroAccountLists
{
    public List<AllegroListItem> ShippingRates { get; set; } = new();
    public List<AllegroListItem> ReturnPolicies { get; set; } = new();
    public List<AllegroListItem> ImpliedWarranties { get; set; } = new();
    public List<AllegroListItem> Warranties { get; set; } = new();
    public List<AllegroListItem> ResponsibleProducers { get; set; } = new();
    public List<AllegroListItem> ResponsiblePersons { get; set; } = new();
    public List<AllegroListItem> Categories { get; set; } = new();
    public List<AllegroListItem> PaymentMethods { get; set; } = new();
    public IList<AllegroListItem> Carriers { get; set; } = new List<AllegroListItem>();
    public string Error { get; set; }
    /// <summary>
    /// Every list starts empty, so callers can add items without null checks.
    /// </summary>
    public List<string> Errors { get; set; } = new();
}
