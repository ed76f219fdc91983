/*
 * A keyed setting with a string or date value, a SettingType code and an optional expiry. A null
 * dtExpires counts as unexpired when settings are read.
 */
using System;
using System.Collections.Generic;

namespace AssistantDLL7.Models;

public partial class Setting
{
    public int settingID { get; set; }

    public string? Key { get; set; }

    public int? SettingType { get; set; }

    public string? ValueString { get; set; }

    public DateTime? ValueDate { get; set; }

    public DateTime dtCreated { get; set; }

    public DateTime? dtExpires { get; set; }
}
