using System.Reflection;

namespace RenveVia.Tests;

/// <summary>Reads a form's designer fields and pumps its messages until a condition holds.</summary>
internal static class FormHelper
{
    public static T Get<T>(Form form, string field) =>
        (T)form.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    public static bool PumpUntil(Func<bool> done, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return done();
    }
}
