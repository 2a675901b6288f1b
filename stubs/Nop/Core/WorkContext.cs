// Stands in for nopCommerce's Nop.Core.IWorkContext (the current customer is the administrator).
using Nop.Core.Domain.Customers;
using Nop.Services.Customers;

namespace Nop.Core;

public partial interface IWorkContext
{
    /// <summary>
    /// Gets the current customer
    /// </summary>
    Task<Customer> GetCurrentCustomerAsync();
}

/// <summary>
/// The stand-in has one administrator, the first active customer in the Administrators role;
/// it is created (with the role) when missing
/// </summary>
public partial class WorkContext : IWorkContext
{
    public const string AdministratorEmail = "admin@yourstore.com";

    protected readonly ICustomerService _customerService;
    protected Customer _cachedCustomer;

    public WorkContext(ICustomerService customerService)
    {
        _customerService = customerService;
    }

    /// <summary>
    /// Unlike nopCommerce, which finds the customer from the request's authentication or guest
    /// cookie, this always yields the customer with AdministratorEmail, cached in _cachedCustomer
    /// for the rest of this instance's lifetime.
    /// </summary>
    public virtual async Task<Customer> GetCurrentCustomerAsync()
    {
        if (_cachedCustomer != null)
            return _cachedCustomer;

        var role = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.AdministratorsRoleName);
        if (role == null)
        {
            role = new CustomerRole
            {
                Name = NopCustomerDefaults.AdministratorsRoleName,
                SystemName = NopCustomerDefaults.AdministratorsRoleName,
                Active = true,
                IsSystemRole = true
            };
            await _customerService.InsertCustomerRoleAsync(role);
        }

        var customer = await _customerService.GetCustomerByEmailAsync(AdministratorEmail);
        if (customer == null)
        {
            customer = new Customer
            {
                CustomerGuid = Guid.NewGuid(),
                Email = AdministratorEmail,
                Username = AdministratorEmail,
                Active = true,
                CreatedOnUtc = DateTime.UtcNow,
                LastActivityDateUtc = DateTime.UtcNow
            };
            await _customerService.InsertCustomerAsync(customer);
        }

        if (!await _customerService.IsInCustomerRoleAsync(customer, NopCustomerDefaults.AdministratorsRoleName))
            await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = role.Id });

        return _cachedCustomer = customer;
    }
}
