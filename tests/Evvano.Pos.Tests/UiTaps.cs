using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;

namespace Evvano.Pos.Tests;

/// <summary>Find and fire in one step on the renderer's thread: the session's background loops
/// re-render the screen whenever they change something, which would stale an element found earlier.</summary>
public static class UiTaps
{
    /// <summary>Clicks the element matching css whose text is <paramref name="text"/> (else contains it).</summary>
    public static Task Tap<T>(this IRenderedComponent<T> cut, string css, string? text = null) where T : IComponent =>
        cut.InvokeAsync(() =>
        {
            var all = cut.FindAll(css);
            (text is null ? all[0] : all.FirstOrDefault(e => e.TextContent.Trim() == text) ?? all.First(e => e.TextContent.Contains(text))).Click();
        });

    public static Task Keys<T>(this IRenderedComponent<T> cut, string css, string keys) where T : IComponent =>
        cut.InvokeAsync(() => { foreach (var k in keys) cut.FindAll(css).First(e => e.TextContent == k.ToString()).Click(); });

    public static Task Input<T>(this IRenderedComponent<T> cut, string css, string value) where T : IComponent =>
        cut.InvokeAsync(() => cut.Find(css).Input(value));

    public static Task Change<T>(this IRenderedComponent<T> cut, string css, string value) where T : IComponent =>
        cut.InvokeAsync(() => cut.Find(css).Change(value));
}
