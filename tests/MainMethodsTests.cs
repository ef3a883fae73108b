// Calls each job of MainMethods as edge-js would, against the stand-in program PaymentDesk that
// the fixture starts from its shipped screen file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UniversalIntegrator;
using Xunit;

/// <summary>
/// xUnit's class fixture starts one PaymentDesk for all tests of the class, so they share its
/// windows and field values, and a test that writes values has to put them back.
/// </summary>
public sealed class PaymentDeskFixture : IDisposable
{
    public Process Desk { get; } = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "PaymentDesk"))
    {
        RedirectStandardOutput = true
    });

    public PaymentDeskFixture()
    {
        // The program prints its first line only after publishing every window, so waiting for it
        // keeps any test from reading a half-filled desktop folder.
        Desk.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        // kill sends SIGTERM, which the program handles by deleting its published files before it
        // exits; Process.Kill would send SIGKILL and leave those files behind.
        Process.Start("kill", Desk.Id.ToString()).WaitForExit();
        Desk.WaitForExit();
    }
}

public class MainMethodsTests : IClassFixture<PaymentDeskFixture>
{
    private readonly MainMethods methods = new MainMethods();
    private readonly PaymentDeskFixture fixture;

    public MainMethodsTests(PaymentDeskFixture fixture) { this.fixture = fixture; }

    private static Dictionary<string, object> Field(string path) =>
        new Dictionary<string, object> { ["location"] = "control", ["path"] = path };

    private static Dictionary<string, object> Schema(string processName = "PaymentDesk") => new Dictionary<string, object>
    {
        ["processName"] = processName,
        ["windowTitlePrefix"] = "Patient Payment",
        ["chartNumberPath"] = Field("main/txtChartNumber"),
        ["firstNamePath"] = Field("txtFirstName"),
        ["lastNamePath"] = Field("txtLastName"),
        ["cellphonePath"] = Field("txtCellphone"),
        ["emailPath"] = Field("txtEmail"),
        ["amountPath"] = Field("txtAmount"),
        ["transactionIdPath"] = Field("txtTransactionId"),
    };

    /// <summary>
    /// Turns whatever object a job returns into a JToken, so tests can index results by property
    /// name and compare two results as a whole.
    /// </summary>
    private async Task<JToken> Run(Func<object, Task<object>> job, object input) => JToken.FromObject(await job(input));

    /// <summary>
    /// Takes the first window that ListWindows gives for the fixture's process; the test below
    /// expects exactly one.
    /// </summary>
    private async Task<int> WindowHandle() => (int)(await Run(methods.ListWindows, fixture.Desk.Id))[0]["WindowHandle"];

    [Fact]
    public async Task ListProcessesFindsTheStandInProgram()
    {
        JToken processes = await Run(methods.ListProcesses, null);
        Assert.Contains(processes, p => (string)p["Name"] == "PaymentDesk" && (int)p["Id"] == fixture.Desk.Id);
    }

    [Fact]
    public async Task ListWindowsListsOnlyVisibleTitledWindows()
    {
        JToken windows = await Run(methods.ListWindows, fixture.Desk.Id);
        Assert.Equal("Patient Payment - Chart 1001", (string)Assert.Single(windows)["WindowText"]);
        Assert.Equal("PaymentForm", (string)windows[0]["AutomationId"]);
        // ThrowsAsync requires exactly System.Exception, not a subclass, so an ID that names no
        // process has to fail with a plain Exception rather than a PanicException.
        await Assert.ThrowsAsync<Exception>(() => methods.ListWindows(-1));
    }

    [Fact]
    public async Task ListFormFieldsGivesLabelsValuesAndTypes()
    {
        // The handle goes in as a string here and as an int in the post test, so the job is
        // expected to accept both.
        JToken fields = await Run(methods.ListFormFields, (await WindowHandle()).ToString());
        JToken amount = fields.Single(f => (string)f["AutomationId"] == "txtAmount");
        Assert.Equal(("Amount", "$1,234.50", "Edit"), ((string)amount["Label"], (string)amount["Value"], (string)amount["Type"]));
        // Distinct types in sorted order: the screen's controls come down to exactly these three
        // types.
        Assert.Equal(new[] { "CheckBox", "ComboBox", "Edit" }, fields.Select(f => (string)f["Type"]).Distinct().OrderBy(t => t));
        Assert.Contains(fields, f => (string)f["AutomationId"] == "txtNote");
    }

    [Fact]
    public async Task GetFormFieldPathBuildsTheIdPath()
    {
        int handle = await WindowHandle();
        Func<string, Task<object>> path = id =>
            methods.GetFormFieldPath(new Dictionary<string, object> { ["windowHandle"] = handle, ["automationId"] = id });
        // Each segment is the control's ID followed by its type in brackets. A control with an
        // empty ID shows only "[Pane]", and an unknown ID gives an empty string rather than an
        // error.
        Assert.Equal("main[Pane]/txtAmount[Edit]", await path("txtAmount"));
        Assert.Equal("[Pane]/txtNote[Edit]", await path("txtNote"));
        Assert.Equal("", await path("txtMissing"));
    }

    [Fact]
    public async Task ReceivePaymentReadsTheFieldsFromADictionaryOrAJsonString()
    {
        JToken fromDictionary = await Run(methods.ReceivePayment, Schema());
        // The raw text "$1,234.50" parses to 1234.50m, so the currency sign and the group
        // separator are dropped.
        Assert.Equal(1234.50m, (decimal)fromDictionary["Amount"]);
        Assert.Equal(("1001", "Ada", "ada@example.com"),
            ((string)fromDictionary["ChartNumber"], (string)fromDictionary["FirstName"], (string)fromDictionary["Email"]));

        // The same schema, sent as a JSON string with processName and every nested path key
        // renamed to Pascal case, must give a result equal to the dictionary's.
        string pascalCase = JsonConvert.SerializeObject(Schema()).Replace("\"processName\"", "\"ProcessName\"").Replace("\"path\"", "\"Path\"");
        Assert.Equal(fromDictionary, await Run(methods.ReceivePayment, pascalCase));
    }

    [Fact]
    public async Task ReceivePaymentFollowsPathAndWindowRules()
    {
        Dictionary<string, object> schema = Schema();
        // The amount is read from a field holding "Ada"; the test expects 0 rather than a failure.
        schema["amountPath"] = Field("txtFirstName");
        schema["cellphonePath"] = Field("[Pane]/txtNote");
        schema["emailPath"] = Field("elsewhere/txtEmail");
        schema["lastNamePath"] = Field("main/txtNote");
        // The location is given once as "WindowTitle" and once as "windowtitle"; both entries are
        // expected to give the whole window title.
        schema["chartNumberPath"] = new Dictionary<string, object> { ["location"] = "WindowTitle", ["contains"] = "Chart 1001" };
        schema["firstNamePath"] = new Dictionary<string, object> { ["location"] = "windowtitle", ["startsWith"] = "Chart" };

        JToken info = await Run(methods.ReceivePayment, schema);
        Assert.Equal(0m, (decimal)info["Amount"]);
        Assert.Equal("Paid at front desk", (string)info["Cellphone"]);
        Assert.Equal("Paid at front desk", (string)info["LastName"]);
        // A first segment that matches nothing gives an empty string, not an exception.
        Assert.Equal("", (string)info["Email"]);
        Assert.Equal("Patient Payment - Chart 1001", (string)info["ChartNumber"]);
        Assert.Equal("Patient Payment - Chart 1001", (string)info["FirstName"]);
    }

    [Fact]
    public async Task PostPaymentWritesTheFieldsBack()
    {
        string schema = JsonConvert.SerializeObject(Schema());
        string original = "{\"amount\": \"$1,234.50\", \"chartNumber\": \"1001\", \"firstName\": \"Ada\", \"lastName\": \"Lovelace\", \"transactionId\": \"\"}";
        Func<string, Task<object>> post = payload =>
            methods.PostPayment(new Dictionary<string, object> { ["paymentSchema"] = schema, ["paymentPayload"] = payload });
        try
        {
            // The amount is sent as a JSON number; PaymentPayload keeps it as the text "99.95",
            // and it reads back as 99.95m.
            Assert.Equal(true, await post("{\"amount\": 99.95, \"chartNumber\": \"2002\", \"firstName\": \"Grace\", \"lastName\": \"Hopper\", \"transactionId\": \"TX-42\"}"));
            JToken info = await Run(methods.ReceivePayment, schema);
            Assert.Equal((99.95m, "2002", "Grace", "Hopper"),
                ((decimal)info["Amount"], (string)info["ChartNumber"], (string)info["FirstName"], (string)info["LastName"]));
            JToken fields = await Run(methods.ListFormFields, await WindowHandle());
            Assert.Equal("TX-42", (string)fields.Single(f => (string)f["AutomationId"] == "txtTransactionId")["Value"]);
            Dictionary<string, object> missingField = Schema();
            missingField["transactionIdPath"] = Field("txtNoSuchField");
            // A schema path to a control that does not exist makes PostPayment return false
            // instead of throwing.
            Assert.Equal(false, await methods.PostPayment(new Dictionary<string, object>
            {
                ["paymentSchema"] = JsonConvert.SerializeObject(missingField), ["paymentPayload"] = original
            }));
        }
        finally
        {
            // Writes the shipped values back even when an assertion fails, so other tests sharing
            // the fixture still see them.
            await post(original);
        }
    }

    [Fact]
    public async Task AProcessThatDoesNotRunIsAPanic()
    {
        // ThrowsAnyAsync accepts derived types, and the type is then checked by its name as a
        // string.
        Exception panic = await Assert.ThrowsAnyAsync<Exception>(() => methods.ReceivePayment(Schema("NoSuchProgram")));
        Assert.Equal("PanicException", panic.GetType().Name);
    }
}
