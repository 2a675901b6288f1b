// Stands in for nopCommerce's Nop.Services.Customers.ICustomerService (the members the plug-in uses).
using LinqToDB;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

public partial interface ICustomerService
{
    Task<Customer> GetCustomerByIdAsync(int customerId);

    /// <summary>
    /// Gets a customer (not deleted) by e-mail
    /// </summary>
    Task<Customer> GetCustomerByEmailAsync(string email);

    Task InsertCustomerAsync(Customer customer);

    Task UpdateCustomerAsync(Customer customer);

    Task InsertCustomerPasswordAsync(CustomerPassword customerPassword);

    Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);

    Task InsertCustomerRoleAsync(CustomerRole customerRole);

    Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false);

    Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping);

    Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role);

    Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true);

    /// <summary>
    /// Gets the system customer used by background tasks (created when missing)
    /// </summary>
    Task<Customer> GetOrCreateBackgroundTaskUserAsync();
}

public partial class CustomerService : ICustomerService
{
    protected readonly IRepository<Customer> _customerRepository;
    protected readonly IRepository<CustomerPassword> _customerPasswordRepository;
    protected readonly IRepository<CustomerRole> _customerRoleRepository;
    protected readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;

    public CustomerService(IRepository<Customer> customerRepository,
        IRepository<CustomerPassword> customerPasswordRepository,
        IRepository<CustomerRole> customerRoleRepository,
        IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository)
    {
        _customerRepository = customerRepository;
        _customerPasswordRepository = customerPasswordRepository;
        _customerRoleRepository = customerRoleRepository;
        _customerRoleMappingRepository = customerRoleMappingRepository;
    }

    public virtual async Task<Customer> GetCustomerByIdAsync(int customerId)
    {
        return await _customerRepository.GetByIdAsync(customerId);
    }

    /// <summary>
    /// This stub trims and lower-cases the address, skips deleted customers and returns the lowest
    /// Id among matches. nopCommerce matches Email exactly as given and does not skip deleted
    /// customers.
    /// </summary>
    public virtual async Task<Customer> GetCustomerByEmailAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return null;

        var value = email.Trim().ToLowerInvariant();

        return await _customerRepository.Table
            .Where(customer => !customer.Deleted && customer.Email.ToLower() == value)
            .OrderBy(customer => customer.Id)
            .FirstOrDefaultAsync();
    }

    public virtual async Task InsertCustomerAsync(Customer customer)
    {
        await _customerRepository.InsertAsync(customer);
    }

    public virtual async Task UpdateCustomerAsync(Customer customer)
    {
        await _customerRepository.UpdateAsync(customer);
    }

    public virtual async Task InsertCustomerPasswordAsync(CustomerPassword customerPassword)
    {
        await _customerPasswordRepository.InsertAsync(customerPassword);
    }

    public virtual async Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName)
    {
        if (string.IsNullOrWhiteSpace(systemName))
            return null;

        return await _customerRoleRepository.Table
            .Where(role => role.SystemName == systemName)
            .OrderBy(role => role.Id)
            .FirstOrDefaultAsync();
    }

    public virtual async Task InsertCustomerRoleAsync(CustomerRole customerRole)
    {
        await _customerRoleRepository.InsertAsync(customerRole);
    }

    public virtual async Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false)
    {
        ArgumentNullException.ThrowIfNull(customer);

        return await (from role in _customerRoleRepository.Table
                      join mapping in _customerRoleMappingRepository.Table on role.Id equals mapping.CustomerRoleId
                      where mapping.CustomerId == customer.Id && (showHidden || role.Active)
                      orderby role.Id
                      select role).ToListAsync();
    }

    public virtual async Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping)
    {
        await _customerRoleMappingRepository.InsertAsync(roleMapping);
    }

    public virtual async Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role)
    {
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(role);

        await _customerRoleMappingRepository.DeleteAsync(mapping => mapping.CustomerId == customer.Id && mapping.CustomerRoleId == role.Id);
    }

    public virtual async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true)
    {
        ArgumentNullException.ThrowIfNull(customer);

        // This stub returns false for an empty role system name, whereas nopCommerce throws
        // ArgumentNullException.
        if (string.IsNullOrEmpty(customerRoleSystemName))
            return false;

        return (await GetCustomerRolesAsync(customer, !onlyActiveCustomerRoles))
            .Any(role => role.SystemName == customerRoleSystemName);
    }

    public virtual async Task<Customer> GetOrCreateBackgroundTaskUserAsync()
    {
        var customer = await _customerRepository.Table
            .Where(item => item.IsSystemAccount && item.SystemName == NopCustomerDefaults.BackgroundTaskCustomerName)
            .FirstOrDefaultAsync();
        if (customer != null)
            return customer;

        // This stub only inserts the new record. nopCommerce also sets RegisteredInStoreId to the
        // current store and maps the customer to the Guests role.
        customer = new Customer
        {
            CustomerGuid = Guid.NewGuid(),
            Email = "builtin@background-task-record.com",
            AdminComment = "Built-in system record used for background tasks.",
            Active = true,
            IsSystemAccount = true,
            SystemName = NopCustomerDefaults.BackgroundTaskCustomerName,
            CreatedOnUtc = DateTime.UtcNow,
            LastActivityDateUtc = DateTime.UtcNow
        };
        await InsertCustomerAsync(customer);

        return customer;
    }
}
