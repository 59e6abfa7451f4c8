/*
 * Checks ModuleLoadExceptionHandlerException in two ways: the text layout of ToString with and
 * without a nested exception, and a BinaryFormatter round trip that must keep the message and the
 * nested exception.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using ModuleLoading;
using Xunit;

public class ModuleLoadExceptionTests
{
    [Fact]
    public void ToStringShowsPrimaryAndNestedExceptions()
    {
        ModuleLoadExceptionHandlerException both = new ModuleLoadExceptionHandlerException(
            "load failed", new FileNotFoundException("primary"), new InvalidOperationException("nested"));
        ModuleLoadExceptionHandlerException primaryOnly = new ModuleLoadExceptionHandlerException(
            "load failed", new FileNotFoundException("primary"), null);

        string text = both.ToString();
        // The text opens with a newline, then the type's full name and the message, each followed
        // by a newline.
        Assert.StartsWith("\n" + typeof(ModuleLoadExceptionHandlerException) + ": load failed\n", text);
        Assert.Contains("--- Start of primary exception ---\nSystem.IO.FileNotFoundException: primary", text);
        Assert.Contains("--- Start of nested exception ---\nSystem.InvalidOperationException: nested\n--- End of nested exception ---", text);
        // With a null nested exception the block is still written, with an empty line between its
        // markers.
        Assert.Contains("--- Start of nested exception ---\n\n--- End of nested exception ---", primaryOnly.ToString());
    }

    [Fact]
    public void SerializationKeepsTheNestedException()
    {
        BinaryFormatter formatter = new BinaryFormatter();
        MemoryStream stream = new MemoryStream();
        // The primary exception is null here, so only the nested one is carried through
        // serialization.
        formatter.Serialize(stream, new ModuleLoadExceptionHandlerException("load failed", null, new InvalidOperationException("nested")));
        // Rewinds the stream so Deserialize reads from the start.
        stream.Position = 0;

        ModuleLoadExceptionHandlerException copy = (ModuleLoadExceptionHandlerException)formatter.Deserialize(stream);
        Assert.Equal("load failed", copy.Message);
        Assert.IsType<InvalidOperationException>(copy.NestedException);
        Assert.Equal("nested", copy.NestedException.Message);
    }
}
