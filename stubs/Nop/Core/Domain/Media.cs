// Stands in for nopCommerce's Nop.Core.Domain.Media entities.
namespace Nop.Core.Domain.Media;

public partial class Picture : BaseEntity
{
    /// <summary>
    /// Unlike nopCommerce's Picture, this stub has no AltAttribute, TitleAttribute or IsNew
    /// properties.
    /// </summary>
    public string MimeType { get; set; }

    public string SeoFilename { get; set; }

    public string VirtualPath { get; set; }
}

public partial class ProductPicture : BaseEntity
{
    public int ProductId { get; set; }

    public int PictureId { get; set; }

    public int DisplayOrder { get; set; }
}
