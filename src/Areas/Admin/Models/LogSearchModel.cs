/*
 * Holds the filters for searching plugin log entries in the admin area, together with the option
 * lists for its drop-down fields. It derives from the nopCommerce search model base, which
 * supplies the paging fields. Each id filter pairs with an Available list of SelectListItem
 * entries that the view offers for it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using FluentValidation;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models
{
    /// <summary>
    /// Represents a log search model.
    /// </summary>
    public record LogSearchModel : BaseSearchModel
    {
        #region Ctor

        /// <summary>
        /// Starts every option list empty with collection expressions, so the lists are not null
        /// when the model is first built.
        /// </summary>
        public LogSearchModel()
        {
            AvailableAccounts = [];
            AvailableLogTypes = [];
            AvailableLogLevels = [];
        }

        #endregion

        #region Properties

        /// <summary>
        /// Nullable, so the date can be left blank. The DateNullable hint selects the matching
        /// editor template.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Log.Search.CreatedFrom")]
        [UIHint("DateNullable")]
        public DateTime? CreatedFrom { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Log.Search.CreatedTo")]
        [UIHint("DateNullable")]
        public DateTime? CreatedTo { get; set; }

        /// <summary>
        /// A plain int rather than a nullable one, so it defaults to 0 when no value is bound. The
        /// type and level filters below behave the same way.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Log.Search.Account")]
        public int AccountId { get; set; }

        public IList<SelectListItem> AvailableAccounts { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Log.Search.LogType")]
        public int LogTypeId { get; set; }

        public IList<SelectListItem> AvailableLogTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Log.Search.LogLevel")]
        public int LogLevelId { get; set; }

        public IList<SelectListItem> AvailableLogLevels { get; set; }

        /// <summary>
        /// Nullable with the Int32Nullable template, so an empty box binds as null rather than 0.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Log.Search.OrderId")]
        [UIHint("Int32Nullable")]
        public int? OrderId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Log.Search.ProductId")]
        [UIHint("Int32Nullable")]
        public int? ProductId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Log.Search.SearchText")]
        public string SearchText { get; set; }

        #endregion
    }
}
