using System;
using System.Numerics;

namespace Belnozo.Core;

/// <summary>
/// The facts a panel about an online session is built from.
/// </summary>
internal readonly record struct PlateFacts(
	string ServerName, string Name = "",
	int ServerRelease = 0, int ServerProtocol = 0, int MyRelease = 0, int MyProtocol = 0,
	int Max = 0, string Reason = "", DateTimeOffset? Until = null, string Detail = "", string Said = "");

/// <summary>
/// What that panel <b>says</b>: its eyebrow, headline, lines and whether it is severe.
/// </summary>
internal readonly record struct PlateWords(string Eyebrow, string Headline, string[] Lines, bool Severe);

/// <summary>
/// Tint null leaves the button's colour to the widget; Primary marks the main choice.
/// </summary>
internal readonly record struct PlateButton(string Label, Action Action, Vector4? Tint = null, bool Primary = false);
