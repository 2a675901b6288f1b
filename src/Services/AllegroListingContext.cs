using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

/// <summary>Represents mutable listing creation context.</summary>
public class AllegroListingContext    
{
    /// <summary>Gets or sets account.</summary>
    public AllegroAccount Account { get; set; } = null!;

    /// <summary>Gets or sets store.</summary>
    public Store Store { get; set; } = null!;

    /// <summary>Gets or sets listing.</summary>
    public AllegroListing Listing { get; set; } = null!;

    /// <summary>Gets or sets product.</summary>
    public Product Product { get; set; } = null!;

    /// <summary>Gets or sets combination.</summary>
    public ProductAttributeCombination? Combination { get; set; }

    /// <summary>Gets or sets combination values.</summary>
    public IList<(string Name, string Value)> CombinationValues { get; set; } = [];

    /// <summary>Gets or sets GTIN.</summary>
    public string? Gtin { get; set; }

    /// <summary>Gets or sets catalog product.</summary>
    public CatalogProduct? CatalogProduct { get; set; }

    /// <summary>Gets or sets whether catalog product should be created.</summary>
    public bool CreateProduct { get; set; }

    /// <summary>Gets or sets Allegro category ID.</summary>
    public string CategoryId { get; set; } = null!;

    /// <summary>Gets or sets loaded category parameters.</summary>
    public IList<CategoryParameter> CategoryParameters { get; set; } = [];

    /// <summary>Gets or sets listing title.</summary>
    public string Name { get; set; } = null!;

    /// <summary>Gets or sets offer parameters.</summary>
    public List<OfferParameter> OfferParameters { get; set; } = [];

    /// <summary>Gets or sets product parameters.</summary>
    public List<OfferParameter> ProductParameters { get; set; } = [];

    /// <summary>Gets or sets image URLs.</summary>
    public IList<string> ImageUrls { get; set; } = [];

    /// <summary>Gets or sets description.</summary>
    public OfferDescription Description { get; set; } = null!;

    /// <summary>Gets or sets selling price.</summary>
    public decimal? Price { get; set; }

    /// <summary>Gets or sets selling quantity.</summary>
    public int Quantity { get; set; }
}
