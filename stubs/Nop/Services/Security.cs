// Stands in for nopCommerce's Nop.Services.Security (permissions and encryption).
using System.Security.Cryptography;
using System.Text;
using LinqToDB;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Security;
using Nop.Data;
using Nop.Services.Customers;

namespace Nop.Services.Security;

/// <summary>
/// Permissions: the administrator (a customer in the Administrators role) holds every permission
/// </summary>
public partial interface IPermissionService
{
    /// <summary>
    /// Whether the current customer has the permission
    /// </summary>
    Task<bool> AuthorizeAsync(string permissionSystemName);

    /// <summary>
    /// Adds the permission record when it is missing
    /// </summary>
    Task InsertPermissionAsync(string systemName, string name, string category);

    /// <summary>
    /// Deletes the permission record
    /// </summary>
    Task DeletePermissionAsync(string systemName);
}

public partial class PermissionService : IPermissionService
{
    protected readonly ICustomerService _customerService;
    protected readonly IRepository<PermissionRecord> _permissionRecordRepository;
    protected readonly IWorkContext _workContext;

    public PermissionService(ICustomerService customerService,
        IRepository<PermissionRecord> permissionRecordRepository,
        IWorkContext workContext)
    {
        _customerService = customerService;
        _permissionRecordRepository = permissionRecordRepository;
        _workContext = workContext;
    }

    public virtual async Task<bool> AuthorizeAsync(string permissionSystemName)
    {
        if (string.IsNullOrEmpty(permissionSystemName))
            return false;

        var customer = await _workContext.GetCurrentCustomerAsync();

        // Only membership in the Administrators role is checked, and the permission name is not
        // looked up. nopCommerce grants a permission to the customer roles mapped to that
        // permission's record.
        return customer != null && await _customerService.IsInCustomerRoleAsync(customer, NopCustomerDefaults.AdministratorsRoleName);
    }

    public virtual async Task InsertPermissionAsync(string systemName, string name, string category)
    {
        ArgumentException.ThrowIfNullOrEmpty(systemName);

        if (await _permissionRecordRepository.Table.AnyAsync(record => record.SystemName == systemName))
            return;

        await _permissionRecordRepository.InsertAsync(new PermissionRecord { SystemName = systemName, Name = name, Category = category });
    }

    public virtual async Task DeletePermissionAsync(string systemName)
    {
        await _permissionRecordRepository.DeleteAsync(record => record.SystemName == systemName);
    }
}

public partial interface IEncryptionService
{
    string CreateSaltKey(int size);

    string CreatePasswordHash(string password, string saltkey, string passwordFormat);

    /// <summary>
    /// Encrypts the text (AES, key from configuration "Nop:EncryptionKey" unless one is given)
    /// </summary>
    string EncryptText(string plainText, string encryptionPrivateKey = "");

    string DecryptText(string cipherText, string encryptionPrivateKey = "");
}

public partial class EncryptionService : IEncryptionService
{
    protected const string DefaultEncryptionKey = "nop-stand-in-encryption-key";

    protected readonly IConfiguration _configuration;

    public EncryptionService(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    protected virtual byte[] GetKey(string encryptionPrivateKey)
    {
        if (string.IsNullOrEmpty(encryptionPrivateKey))
            encryptionPrivateKey = _configuration?["Nop:EncryptionKey"];
        if (string.IsNullOrEmpty(encryptionPrivateKey))
            encryptionPrivateKey = DefaultEncryptionKey;

        return SHA256.HashData(Encoding.UTF8.GetBytes(encryptionPrivateKey));
    }

    public virtual string CreateSaltKey(int size)
    {
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(size));
    }

    public virtual string CreatePasswordHash(string password, string saltkey, string passwordFormat)
    {
        var data = Encoding.UTF8.GetBytes(string.Concat(password, saltkey));

        var hash = (passwordFormat ?? string.Empty).ToUpperInvariant() switch
        {
            "SHA1" => SHA1.HashData(data),
            "SHA256" => SHA256.HashData(data),
            "SHA384" => SHA384.HashData(data),
            "MD5" => MD5.HashData(data),
            _ => SHA512.HashData(data)
        };

        return Convert.ToHexString(hash);
    }

    public virtual string EncryptText(string plainText, string encryptionPrivateKey = "")
    {
        if (string.IsNullOrEmpty(plainText))
            return plainText;

        // This stub encrypts with AES under a SHA-256 hash of the key. nopCommerce uses TripleDES
        // keyed by its security settings, so text encrypted by one cannot be decrypted by the
        // other.
        using var aes = Aes.Create();
        aes.Key = GetKey(encryptionPrivateKey);
        // A fresh random IV is stored as the first 16 bytes of the output, so the same text
        // encrypts differently each time. nopCommerce derives its IV from the key, so its output
        // depends only on the text and the key.
        aes.GenerateIV();

        var encrypted = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);

        return Convert.ToBase64String(aes.IV.Concat(encrypted).ToArray());
    }

    public virtual string DecryptText(string cipherText, string encryptionPrivateKey = "")
    {
        if (string.IsNullOrEmpty(cipherText))
            return cipherText;

        var data = Convert.FromBase64String(cipherText);
        if (data.Length < 17)
            throw new CryptographicException("The text is not encrypted data");

        using var aes = Aes.Create();
        aes.Key = GetKey(encryptionPrivateKey);

        return Encoding.UTF8.GetString(aes.DecryptCbc(data[16..], data[..16]));
    }
}
