using System.Security.Cryptography;

namespace SolleTor.Keeper.Windows.Storage;
