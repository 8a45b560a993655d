/*
 * Checks how SequenceValue parses, builds and converts values against the registry Seq.Types. It
 * also checks which parameter and variable types BindingCompatibility allows to bind, and which
 * strings pass as variable names.
 */
using System.Text.Json;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Tests.Sequencing;

public class SequenceValueTests
{
    /// <summary>
    /// Int rejects 1.5 and Double accepts the whole number 2. Bool rejects a quoted "true" and
    /// String rejects null. A date needs a parseable timestamp. Coordinates must be an object, and
    /// RA 24 or declination 91 is out of range. An unknown type name fails.
    /// </summary>
    [Theory]
    [InlineData("Int", "3", true)]
    [InlineData("Int", "1.5", false)]
    [InlineData("Double", "2", true)]
    [InlineData("Bool", "\"true\"", false)]
    [InlineData("String", "null", false)]
    [InlineData("DateTime", "\"2026-08-03T21:14:00Z\"", true)]
    [InlineData("DateTime", "\"tonight\"", false)]
    [InlineData("ObjectCoordinates", "{\"raHours\":5.5,\"decDegrees\":-5.39}", true)]
    [InlineData("ObjectCoordinates", "{\"raHours\":24,\"decDegrees\":0}", false)]
    [InlineData("ObjectCoordinates", "{\"raHours\":1,\"decDegrees\":91}", false)]
    [InlineData("ObjectCoordinates", "[1,2]", false)]
    [InlineData("CenteringSettings", "{\"enabled\":false,\"toleranceArcmin\":3,\"maxAttempts\":3,\"exposureSeconds\":0}", true)]
    [InlineData("NoSuchType", "1", false)]
    public void Values_are_checked_against_their_declared_type(string type, string json, bool valid)
    {
        // A success must come with a null error, and a failure must come with an error message.
        Assert.Equal(valid, SequenceValue.TryParse(type, json, Seq.Types, out _, out var error));
        Assert.Equal(valid, error is null);
    }

    [Fact]
    public void Complex_values_round_trip_through_the_registry()
    {
        // Builds a coordinates value from a typed object and reads it back; the record must
        // compare equal.
        var target = new ObjectCoordinates(10.68, 41.27);
        var value = SequenceValue.FromObject(SequenceValueTypes.ObjectCoordinates, target, Seq.Types);

        Assert.Equal(target, value.AsObject<ObjectCoordinates>(Seq.Types));
        // RA 30 is out of range, so FromObject throws rather than building the value.
        Assert.Throws<InvalidOperationException>(() =>
            SequenceValue.FromObject(SequenceValueTypes.ObjectCoordinates, new ObjectCoordinates(30, 0), Seq.Types));
        // Type names are case-sensitive: Int is known but int is not.
        Assert.True(Seq.Types.IsKnownType("Int") && !Seq.Types.IsKnownType("int"));
    }

    /// <summary>
    /// Only one widening is allowed: an Int variable feeding a Double In parameter. The reverse,
    /// and an Out parameter writing a Double into an Int variable, are refused. A type always
    /// matches itself.
    /// </summary>
    [Theory]
    [InlineData("Double", ParameterDirection.In, "Int", true)]
    [InlineData("Double", ParameterDirection.Out, "Int", false)]
    [InlineData("Int", ParameterDirection.In, "Double", false)]
    [InlineData("ObjectCoordinates", ParameterDirection.Out, "ObjectCoordinates", true)]
    public void Bindings_widen_only_an_In_Int_to_Double(string parameter, ParameterDirection direction, string variable, bool ok) =>
        Assert.Equal(ok, BindingCompatibility.Check(parameter, direction, variable).Ok);

    [Fact]
    public void Int_values_read_as_Double_but_not_the_reverse()
    {
        // An Int read as Double gives 3. A Double read as Int throws even when the value is whole.
        // A date is stored as a JSON string.
        Assert.Equal(3d, SequenceValue.FromInt(3).AsDouble());
        Assert.Throws<InvalidOperationException>(() => SequenceValue.FromDouble(3).AsInt());
        Assert.Equal(JsonValueKind.String, SequenceValue.FromDateTime(DateTimeOffset.UnixEpoch).Json.ValueKind);
    }

    /// <summary>
    /// A name may start with a letter or an underscore and then have digits. A leading digit, a
    /// space or an empty string gets an explanation, which means it is rejected.
    /// </summary>
    [Theory]
    [InlineData("TargetName", true)]
    [InlineData("_count2", true)]
    [InlineData("2nd", false)]
    [InlineData("Target Name", false)]
    [InlineData("", false)]
    public void Variable_names_are_plain_identifiers(string name, bool valid)
        => Assert.Equal(valid, SequenceVariableNames.Explain(name) is null);
}
