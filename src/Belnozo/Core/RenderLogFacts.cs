using System;
using System.Collections.Generic;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The facts that go in one entry of render.log, gathered once from GL so that composing the text
/// needs no GL call and stays unit-testable. Toggles is each render toggle's label, then its value.
/// </summary>
public sealed record RenderLogFacts(
    string Vendor, string Renderer, string Version,
    RenderCapabilities Capabilities, int ExtensionCount,
    bool DepthFloatComplete,
    int FramebufferWidth, int FramebufferHeight,
    IReadOnlyList<(string Label, string Value)> Toggles);
