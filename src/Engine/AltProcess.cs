using System.Text.Json;
using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

/// <summary>One profile entry that declares an alternative printing process.</summary>
/// <param name="Base">The stock whose optics the profile reuses.</param>
/// <param name="HasCoat">The profile carries the coat channel.</param>
/// <param name="HasInkTexture">The profile carries the ink texture channel.</param>
/// <param name="HasTransfer">The profile carries the transfer channel.</param>
/// <param name="HasRelief">The profile carries the relief channel.</param>
/// <param name="CoatRough">The coat channel's roughness value.</param>
/// <param name="PlateMark">A plate-mark option is offered for the profile.</param>
public sealed record AltProcess(string Id, string Title, string Base,
    bool HasCoat, bool HasInkTexture, bool HasTransfer, bool HasRelief,
    double CoatRough, double Pickup, double Roller, string CoatStyle,
    bool PlateMark);
