/*
 * Runs the CalvaFen program and AnotoRegister against the registration stub, which keeps
 * registrations as lines of a text file that registered reads back sorted. The constructor
 * recreates the pad folder with two layouts, a.pad and b.pad, and deletes the registrations file,
 * so each test starts with nothing registered.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ANOTOMAESTROREGISTRATION;
using AnotoLibrary;
using Xunit;

public class RegistrationTests
{
    /// <summary>
    /// The pad folder is a sibling of the folder holding AnotoLibrary's assembly: its parent joined
    /// with PAD_DIRECTORY_NAME.
    /// </summary>
    static readonly string pads = Path.Combine(
        new FileInfo(typeof(AnotoRegister).Assembly.Location).Directory.Parent.FullName, AnotoInkDataReceiver.PAD_DIRECTORY_NAME);
    static readonly string registrations = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Anoto", "registrations.txt");
    /// <summary>
    /// The line the stub writes for the receiver's application registration.
    /// </summary>
    const string APPLICATION = "application AnotoLibrary.AnotoInkDataReceiver";

    public RegistrationTests()
    {
        if (Directory.Exists(pads))
            Directory.Delete(pads, true);
        Directory.CreateDirectory(pads);
        File.WriteAllText(Path.Combine(pads, "a.pad"), "layout a");
        File.WriteAllText(Path.Combine(pads, "b.pad"), "layout b");
        if (File.Exists(registrations))
            File.Delete(registrations);
    }

    static string[] registered()
    {
        return File.Exists(registrations) ? File.ReadAllLines(registrations).OrderBy(line => line).ToArray() : new string[0];
    }

    static void calvaFen(params string[] args)
    {
        // Loads CalvaFen by assembly name and calls its entry point with args as the one string
        // array argument; anything Main throws arrives wrapped in a TargetInvocationException.
        Assembly.Load("CalvaFen").EntryPoint.Invoke(null, new object[] { args });
    }

    [Fact]
    public void RegisterThenUnregisterTheApplicationAndItsPads()
    {
        calvaFen("/register");
        // One register call adds the application and one paper line for each pad file.
        Assert.Equal(new[] { APPLICATION, "paper a.pad", "paper b.pad" }, registered());

        calvaFen("/unregister");
        Assert.Empty(registered());
        // With nothing registered the first unregistration fails, and nothing catches it.
        Assert.Throws<TargetInvocationException>(() => calvaFen("/unregister"));
    }

    [Theory]
    [InlineData(new object[] { new[] { "/register", "/unregister" } })]
    [InlineData(new object[] { new[] { "/Register" } })]
    public void OtherArgumentsPrintTheUsage(string[] args)
    {
        StringWriter error = new StringWriter();
        TextWriter standardError = Console.Error;
        // Standard error is swapped to capture the usage text and restored in finally, so a
        // failing call does not leave later tests writing into this writer.
        Console.SetError(error);
        try
        {
            calvaFen(args);
        }
        finally
        {
            Console.SetError(standardError);
        }
        // Two arguments, or the option written in another case, give the usage and register
        // nothing.
        Assert.StartsWith("Usage: CalvaFen /register", error.ToString());
        Assert.Empty(registered());
    }

    [Fact]
    public void RegisterOnePadReplacesItsRegistration()
    {
        string pad = Path.Combine(pads, "a.pad");
        new AnotoRegister().Register(pad);
        // Registering the same pad twice leaves one line, and registering a single pad adds no
        // application line.
        new AnotoRegister().Register(pad);
        Assert.Equal(new[] { "paper a.pad" }, registered());
    }

    [Fact]
    public void DynamicRegisterCopiesOnlyNewLayouts()
    {
        calvaFen("/register");
        string source = Path.Combine(Path.GetTempPath(), "c.pad");
        File.WriteAllText(source, "layout c");
        // A layout outside the pad folder is copied in under its own name and registered together
        // with the application.
        new AnotoRegister().DynamicRegister(new FileInfo(source));
        Assert.Equal("layout c", File.ReadAllText(Path.Combine(pads, "c.pad")));
        Assert.Contains(APPLICATION, registered());
        Assert.Contains("paper c.pad", registered());

        // A layout whose name is already in PADs is neither copied nor registered again.
        new RegistrationManager2Class().UnregisterApplication(AnotoInkDataReceiver.APP_NAME);
        File.WriteAllText(source = Path.Combine(Path.GetTempPath(), "a.pad"), "other layout");
        new AnotoRegister().DynamicRegister(new FileInfo(source));
        // The pad folder keeps its own a.pad, so the different temp file was not copied.
        Assert.Equal("layout a", File.ReadAllText(Path.Combine(pads, "a.pad")));
        Assert.DoesNotContain(APPLICATION, registered());
    }
}
