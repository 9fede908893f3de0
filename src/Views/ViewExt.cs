namespace DorlaZo.Mobile.Views;

/// <summary>Fluent helpers for views built in code.</summary>
public static class ViewExt
{
    /// <summary>Binds <paramref name="property"/> to <paramref name="path"/> on the BindingContext.</summary>
    public static T Bind<T>(this T view, BindableProperty property, string path) where T : BindableObject
    {
        view.SetBinding(property, path);
        return view;
    }

    /// <summary>Follows the theme resource <paramref name="key"/>.</summary>
    public static T Dyn<T>(this T view, BindableProperty property, string key) where T : Element
    {
        view.SetDynamicResource(property, key);
        return view;
    }

    /// <summary>Keeps numbers left-to-right in right-to-left languages.</summary>
    public static T DynFlow<T>(this T view) where T : VisualElement
    {
        view.FlowDirection = FlowDirection.LeftToRight;
        return view;
    }
}
