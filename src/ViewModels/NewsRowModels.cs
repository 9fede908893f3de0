/*
 * Adapts news data for binding. NewsCategoryChip holds a chip's key, label and observable active
 * flag. NewsRow turns a NewsItem into display values and raises a SavedColor change each time
 * IsSaved changes.
 */
using System;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>One category chip with its active state.</summary>
public partial class NewsCategoryChip : ObservableObject
{
    public string Key { get; }
    public string Label { get; }

    [ObservableProperty]
    private bool _isActive;

    public NewsCategoryChip(string key, string label)
    {
        Key = key;
        Label = label;
    }
}

/// <summary>One row in the news feed, either hero or compact, with its saved state.</summary>
public partial class NewsRow : ObservableObject
{
    private readonly NewsItem _item;

    [ObservableProperty]
    private bool _isSaved;

    public NewsRow(NewsItem item, bool isHero, bool saved, string baseUrl)
    {
        _item = item;
        IsHero = isHero;
        // Sets the backing field directly, so construction raises no change notification and does
        // not run OnIsSavedChanged.
        _isSaved = saved;
        // Joins by plain concatenation, so baseUrl and Thumbnail must agree on slashes.
        ThumbUrl = string.IsNullOrEmpty(item.Thumbnail) ? null : baseUrl + item.Thumbnail;
    }

    public int Id => _item.Id;
    public string Title => _item.Subject;
    public bool IsHero { get; }
    /// <summary>
    /// Bodies over 400 characters keep their first 400 plus an ellipsis.
    /// </summary>
    public string Snippet => _item.Body.Length > 400 ? _item.Body[..400] + "…" : _item.Body;
    public string Source => _item.Author;
    public string Url => _item.Url;

    public string CategoryLabel => _item.Category.Length == 0
        ? ""
        : char.ToUpperInvariant(_item.Category[0]) + _item.Category[1..];

    public string? ThumbUrl { get; }
    public bool HasThumb => !string.IsNullOrEmpty(ThumbUrl);
    public bool ShowCompactThumb => HasThumb && !IsHero;
    public bool ShowHeroThumb => HasThumb && IsHero;

    public string TimeAgo
    {
        get
        {
            // Unspecified timestamps are treated as UTC before conversion to local time.
            var t = _item.PublishedAt.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(_item.PublishedAt, DateTimeKind.Utc).ToLocalTime()
                : _item.PublishedAt.ToLocalTime();
            var span = DateTime.Now - t;
            if (span.TotalSeconds < 45) return Loc.T("social.justNow");
            // Math.Max covers 45–59 seconds. For example, 50 seconds gives TotalMinutes 0.83,
            // which truncates to 0 and shows "1m".
            if (span.TotalMinutes < 60) return $"{Math.Max(1, (int)span.TotalMinutes)}m";
            if (span.TotalHours < 24) return $"{(int)span.TotalHours}h";
            if (span.TotalDays < 7) return $"{(int)span.TotalDays}d";
            // Anything a week or older shows as a day/month/year date.
            return t.ToString("dd/MM/yy");
        }
    }

    public Microsoft.Maui.Graphics.Color SavedColor => IsSaved
        ? Converters.Tok.Get("Accent", "#20F0FF")
        : Converters.Tok.Get("Muted2", "#606E86");

    /// <summary>
    /// SavedColor is computed, so without this the bound color would not refresh on toggle.
    /// </summary>
    partial void OnIsSavedChanged(bool value) => OnPropertyChanged(nameof(SavedColor));
}
