// Stands in for nopCommerce's Nop.Web.Framework.Validators (base validator and FluentValidation extensions).
using FluentValidation;
using Nop.Core;

namespace Nop.Web.Framework.Validators;

/// <summary>
/// Base validator of models
/// </summary>
public abstract partial class BaseNopValidator<TModel> : AbstractValidator<TModel> where TModel : class
{
}

public static partial class ValidatorExtensions
{
    /// <summary>
    /// Sets the error message from a task (e.g. a locale resource)
    /// </summary>
    public static IRuleBuilderOptions<T, TProperty> WithMessageAwait<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule,
        Task<string> errorMessage, params object[] args)
    {
        var message = errorMessage.GetAwaiter().GetResult();

        return rule.WithMessage(args?.Length > 0 ? string.Format(message, args) : message);
    }

    /// <summary>
    /// The value must be a valid e-mail address (an empty value is left to other rules)
    /// </summary>
    public static IRuleBuilderOptions<T, string> IsEmailAddress<T>(this IRuleBuilder<T, string> ruleBuilder)
    {
        return ruleBuilder.Must(value => string.IsNullOrEmpty(value) || CommonHelper.IsValidEmail(value));
    }
}
