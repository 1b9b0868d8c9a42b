using System.Text.Json.Serialization;

namespace SolleTor.Keeper.Windows;
