using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class TicketsTab : ContentPage
{
    /// <summary>
    /// Item template for a <see cref="FaqRow"/>: the question toggles the row open
    /// and the answer is shown while the row is open.
    /// </summary>
    private static DataTemplate CreateFaqRowTemplate()
    {
        // The factory runs once per realized row, giving each item its own labels and recognizer.
        return new DataTemplate(() =>
        {
            var question = new Label { FontAttributes = FontAttributes.Bold };
            question.SetBinding(Label.TextProperty, nameof(FaqRow.Question));

            var answer = new Label();
            answer.SetBinding(Label.TextProperty, nameof(FaqRow.Answer));
            // Answer visibility follows IsOpen, so the row must raise change notifications for
            // IsOpen to collapse or expand.
            answer.SetBinding(VisualElement.IsVisibleProperty, nameof(FaqRow.IsOpen));

            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(FaqRow.ToggleCommand));

            var layout = new VerticalStackLayout { Spacing = 4 };
            layout.Children.Add(question);
            layout.Children.Add(answer);
            // The recognizer sits on the whole stack, not the question label, so tapping the open
            // answer also closes the row.
            layout.GestureRecognizers.Add(tap);
            return layout;
        });
    }
}
