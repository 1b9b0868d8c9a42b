using Microsoft.UI;
using Microsoft.UI.Xaml;

namespace SolleTor.Keeper.SimpleApp.Views;
