/*
 * Shell sets the post id from the query before the page shows, and every appearance with a
 * positive id starts a comment load that is not awaited.
 */
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

/// <summary>A post's comments (<c>socialcomments?postId=</c>).</summary>
[QueryProperty(nameof(PostIdParam), "postId")]
public partial class SocialCommentsPage : ContentPage
{
    private readonly SocialCommentsViewModel _vm;
    private long _postId;

    public SocialCommentsPage(SocialCommentsViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    /// <summary>
    /// TryParse writes 0 for a value that is not a number, so OnAppearing then loads nothing.
    /// </summary>
    public string PostIdParam { set => long.TryParse(value, out _postId); }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (_postId > 0) _ = _vm.LoadAsync(_postId);
    }
}
