// Stands in for nopCommerce's Nop.Services.Media.IPictureService (picture lookup and URLs).
using LinqToDB;
using Nop.Core;
using Nop.Core.Domain.Media;
using Nop.Data;
using Nop.Services.Stores;

namespace Nop.Services.Media;

public partial interface IPictureService
{
    /// <summary>
    /// Gets the product's pictures in display order (recordsToReturn 0 = all)
    /// </summary>
    Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0);

    /// <summary>
    /// Gets the absolute URL of the picture under the store location (the first store's URL when none is given):
    /// "{store}images/{VirtualPath}" when the picture has a virtual path, else "{store}images/{id:0000000}_{seo name}.{ext}";
    /// empty when the picture does not exist and no default picture is wanted
    /// </summary>
    Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null);
}

public partial class PictureService : IPictureService
{
    protected readonly IRepository<Picture> _pictureRepository;
    protected readonly IRepository<ProductPicture> _productPictureRepository;
    protected readonly IStoreService _storeService;

    public PictureService(IRepository<Picture> pictureRepository,
        IRepository<ProductPicture> productPictureRepository,
        IStoreService storeService)
    {
        _pictureRepository = pictureRepository;
        _productPictureRepository = productPictureRepository;
        _storeService = storeService;
    }

    protected static string GetExtension(string mimeType)
    {
        return mimeType?.ToLowerInvariant() switch
        {
            "image/png" => "png",
            "image/gif" => "gif",
            "image/webp" => "webp",
            "image/bmp" => "bmp",
            "image/svg+xml" => "svg",
            _ => "jpeg"
        };
    }

    public virtual async Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0)
    {
        var query = from productPicture in _productPictureRepository.Table
                    join picture in _pictureRepository.Table on productPicture.PictureId equals picture.Id
                    where productPicture.ProductId == productId
                    orderby productPicture.DisplayOrder, productPicture.Id
                    select picture;

        if (recordsToReturn > 0)
            query = query.Take(recordsToReturn);

        return await query.ToListAsync();
    }

    public virtual async Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null)
    {
        if (string.IsNullOrEmpty(storeLocation))
            storeLocation = (await _storeService.GetAllStoresAsync()).FirstOrDefault()?.Url ?? "/";
        storeLocation = storeLocation.TrimEnd('/') + "/";

        var picture = await _pictureRepository.GetByIdAsync(pictureId);
        if (picture == null)
            return showDefaultPicture ? storeLocation + "images/default-image.png" : string.Empty;

        if (!string.IsNullOrEmpty(picture.VirtualPath))
            return storeLocation + "images/" + picture.VirtualPath.TrimStart('~', '/');

        var name = string.IsNullOrEmpty(picture.SeoFilename)
            ? picture.Id.ToString("0000000")
            : $"{picture.Id:0000000}_{picture.SeoFilename}";
        if (targetSize > 0)
            name += "_" + targetSize;

        return $"{storeLocation}images/{name}.{GetExtension(picture.MimeType)}";
    }
}
