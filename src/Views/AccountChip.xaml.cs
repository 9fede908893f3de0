using Microsoft.Maui.Devices;

namespace DorlaZo.Mobile.Views;

public partial class AccountChip : Border
{
	public AccountChip()
	{
		InitializeComponent();

		// Cap the chip's maximum width at half the display width so
		// long account names don't overrun the header. The display
		// width is in pixels, so it is divided by the density to get
		// device-independent units.
		DisplayInfo display = DeviceDisplay.Current.MainDisplayInfo;
		// A zero density would make the division meaningless, so the cap is skipped. Example: 1080
		// px at density 2.625 gives a cap of about 206.
		if (display.Density > 0)
		{
			MaximumWidthRequest = (display.Width / display.Density) / 2.0;
		}
	}
}
