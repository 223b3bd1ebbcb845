/*
 * Integration tests that run the demo methods and the built demo program, then check what they
 * print and what they leave in the database. Output captures a demo's console text, Printed
 * filters that text by line prefix, and RunProgram starts the program as a separate dotnet
 * process. Most tests first call Demos.Init so they start from empty tables, and then inspect the
 * result through a fresh FluggesellschaftContext.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Diagnostics;
using System.IO;
using System.Linq;
using de.ZalmeZo.CodeOnly;
using de.ZalmeZo.CodeOnly.Kontext;
using EFModell;
using Xunit;

// The tests share the database DB_Fluggesellschaft on PostgreSQL (App.config), so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DemosTests
{
    /// <summary>
    /// Restores the previous writer in finally even when the demo throws, so a failed demo cannot
    /// leave later tests writing into this StringWriter; on a throw the exception propagates and
    /// nothing is returned.
    /// </summary>
    static string Output(Action demo)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { demo(); } finally { Console.SetOut(console); }
        return output.ToString();
    }

    static string[] Printed(string output, string prefix) => output.Split('\n').Where(l => l.StartsWith(prefix)).ToArray();

    static string RunProgram()
    {
        var start = new ProcessStartInfo("dotnet", "EF41CodeOnlyDemo.dll")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        using (Process program = Process.Start(start))
        {
            // Closing standard input at once makes any console read in the program get end of
            // input instead of blocking the test.
            program.StandardInput.Close();
            // Reading all output before WaitForExit keeps the child from stalling on a full output
            // pipe.
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            Assert.Equal(0, program.ExitCode);
            return output;
        }
    }

    [Fact]
    public void Main_AddsNineFlights_AndPrintsFiveFromTheSecondRunOn()
    {
        // Init runs first, so the first run finds no flights to print and the second finds the
        // flights the first one added.
        Output(Demos.Init);
        string first = RunProgram(), second = RunProgram();
        Assert.StartsWith("Start", first);
        Assert.Contains("Ende", first);
        Assert.Empty(Printed(first, "Flug #"));
        Assert.Equal(5, Printed(second, "Flug #").Count(l => l.EndsWith("wird geflogen von Musterfrau und Musterfrau")));
        // Each run adds nine flights, so two runs leave 18.
        using (var context = new FluggesellschaftContext())
            Assert.Equal(18, context.Fluege.Count());
    }

    [Fact]
    public void Init_RecreatesTheDatabaseEmpty()
    {
        // Filling the database first gives Init something to drop, so empty tables afterwards show
        // that it really recreated them.
        Output(Demos.Befuellen_kurz);
        string output = Output(Demos.Init);
        Assert.Contains("Database=DB_Fluggesellschaft", output);
        Assert.Contains("Init fertig.", output);
        using (var context = new FluggesellschaftContext())
        {
            Assert.Empty(context.Fluege);
            Assert.Empty(context.Piloten);
        }
    }

    [Fact]
    public void Befuellen_AddsOnePilotAndThreeFlightsOfNinePassengers()
    {
        Output(Demos.Init);
        Assert.EndsWith("OK" + Environment.NewLine, Output(Demos.Befuellen));
        using (var context = new FluggesellschaftContext())
        {
            // Passagiere is not virtual, so nothing loads it lazily; without Include it would stay
            // null.
            List<Flug> fluege = context.Fluege.Include(f => f.Passagiere).ToList();
            Assert.Equal(3, fluege.Count);
            Assert.All(fluege, f => Assert.Equal(9, f.Passagiere.Count));
            Assert.Equal("Meier", context.Piloten.Single().Name);
        }
    }

    [Fact]
    public void Befuellen_kurz_SavesOneFlightWithItsPilotAndTenPassengers()
    {
        Output(Demos.Init);
        // The 22 entries are one flight, one pilot used as both pilot and copilot, ten passengers
        // and ten flight-passenger links.
        Assert.Contains("Anzahl gespeicherter Datensätze: 22", Output(Demos.Befuellen_kurz));
        using (var context = new FluggesellschaftContext())
        {
            Flug flug = context.Fluege.Include(f => f.Passagiere).Include(f => f.Pilot).Include(f => f.Copilot).Single();
            Assert.Equal(10, flug.Passagiere.Count);
            Assert.Same(flug.Pilot, flug.Copilot);
            Assert.Equal("Musterfrau", flug.Pilot.Name);
        }
    }

    [Fact]
    public void Befuellen_Fluege_ReplacesAllFlights_AndDropsThePassengerLinksOfTheDeletedOnes()
    {
        Output(Demos.Init);
        Output(Demos.Befuellen);
        Output(Demos.Befuellen_Fluege);
        Assert.Equal(3, Printed(Output(Demos.Befuellen_Fluege), "Flug #").Length);
        using (var context = new FluggesellschaftContext())
        {
            List<Flug> fluege = context.Fluege.Include(f => f.Passagiere).ToList();
            Assert.Equal(3, fluege.Count);
            Assert.All(fluege, f => Assert.Equal((short)9, f.FreiePlaetze));
            // Befuellen's three flights of nine leave 27 passengers, and each of the two
            // Befuellen_Fluege runs adds six more; deleting flights does not delete passengers.
            Assert.Equal(27 + 2 * 6, context.Passagiere.Count());
            // Only the last run's six passengers keep a link, because the links of the deleted
            // flights are gone.
            Assert.Equal(6, context.Passagiere.Count(p => p.Fluege.Any()));
        }
    }

    [Fact]
    public void Abfrage_PrintsMatchingFlightsNewestFirst_SkippingTen_TakingFive()
    {
        Output(Demos.Init);
        var pilot = new Pilot { Name = "Meier", Vorname = "", FlugscheinSeit = new DateTime(1990, 1, 1) };
        // Days 1 to 16 match; the newer days 17 to 21 each break one condition.
        List<Flug> fluege = Enumerable.Range(1, 21).Select(tag => new Flug
        {
            Abflugort = tag == 17 ? "Berlin" : "Essen/Mülheim",
            Plaetze = (short)(tag == 18 ? 1 : 2),
            Datum = new DateTime(2014, 8, tag),
            Pilot = tag == 19 ? null : pilot,
            Copilot = tag == 20 ? null : pilot,
            Passagiere = new List<Passagier> { new Passagier { Name = "P" + tag, Vorname = "", KundenStatus = tag == 21 ? "A" : "C" } }
        }).ToList();
        using (var context = new FluggesellschaftContext())
        {
            context.Fluege.AddRange(fluege);
            context.SaveChanges();
        }
        string output = Output(Demos.Abfrage);
        // Days 1 to 16 match. Newest first they run from 16 down to 1; skipping ten leaves 6 to 1,
        // and taking five gives 6, 5, 4, 3, 2. FlugNr is read from the objects after SaveChanges
        // has filled in the generated keys.
        Assert.Equal(new[] { 6, 5, 4, 3, 2 }.Select(tag => "Flug #" + fluege[tag - 1].FlugNr + " wird geflogen von Meier und Meier"),
            Printed(output, "Flug #"));
        Assert.Equal(new[] { " - P6", " - P5", " - P4", " - P3", " - P2" }, Printed(output, " - "));
    }

    [Fact]
    public void SavingAFlightThatAnotherUserSaved_RaisesAConflict_UntilTheOriginalValuesAreRefreshed()
    {
        Output(Demos.Init);
        Output(Demos.Befuellen_kurz);
        using (var context1 = new FluggesellschaftContext())
        using (var context2 = new FluggesellschaftContext())
        {
            // Two contexts load the same row, and each remembers the original FreiePlaetze it
            // read.
            Flug flug1 = context1.Fluege.Single(), flug2 = context2.Fluege.Single();
            flug2.FreiePlaetze = 5;
            context2.SaveChanges();
            flug1.FreiePlaetze = 7;
            // FreiePlaetze is a concurrency token, so context1's update still expects the old
            // value, matches no row, and throws with the one stale entry.
            Assert.Single(Assert.Throws<DbUpdateConcurrencyException>(() => context1.SaveChanges()).Entries);
            // Copying the current database values into the original values makes the check match,
            // so the retry writes one row and 7 overwrites 5.
            context1.Entry(flug1).OriginalValues.SetValues(context1.Entry(flug1).GetDatabaseValues());
            Assert.Equal(1, context1.SaveChanges());
        }
    }

    [Fact]
    public void ConcurrencyFixedConvention_ChecksTheRootTypesProperties_ButNotTheExemptOnes()
    {
        using (var context = new FluggesellschaftContext())
        {
            var types = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace.GetItems<EntityType>(DataSpace.CSpace);
            ConcurrencyMode Mode(string type, string property) => types.Single(t => t.Name == type).Properties[property].ConcurrencyMode;
            Assert.Equal(ConcurrencyMode.Fixed, Mode("Flug", "FreiePlaetze"));
            Assert.Equal(ConcurrencyMode.Fixed, Mode("Person", "Name"));
            Assert.Equal(ConcurrencyMode.None, Mode("Flug", "FlugNr"));
            Assert.Equal(ConcurrencyMode.None, Mode("Pilot", "FlugscheinSeit"));
        }
    }

    [Fact]
    public void ExportEDMX_WritesTheModelToTheWorkingFolder()
    {
        // Deleting first keeps a file from an earlier run from passing the test; File.Delete does
        // not throw when the file is missing.
        File.Delete("Fluggesellschaft.edmx");
        FluggesellschaftContext.ExportEDMX();
        string edmx = File.ReadAllText("Fluggesellschaft.edmx");
        Assert.Contains("<EntityType Name=\"Flug\"", edmx);
        // Flug_Insert is EF's default name for an insert stored procedure, so the model maps
        // Flug's inserts to procedures.
        Assert.Contains("Flug_Insert", edmx);
    }

    [Fact]
    public void ModelShapingClasses_NameTables_TakeNrAsKey_AndTypeAndNameColumns()
    {
        var context = new FluggesellschaftContext();
        var conventions = new DbModelBuilder();
        // The first builder uses the convention classes and FlugConfiguration, and the second uses
        // the context's lightweight conventions; both must give the same tables and key.
        conventions.Conventions.Add(new TableNameConvention(), new NrIsPKConvention(), new DateTimeColumnTypeConvention());
        conventions.Configurations.Add(new FlugConfiguration());
        var lightweight = new DbModelBuilder();
        context.ApplyMyLightweigthConventions(lightweight);
        lightweight.Entity<Flug>();
        foreach (DbModelBuilder builder in new[] { conventions, lightweight })
        {
            builder.Entity<Person>();
            EdmModel store = builder.Build(new DbProviderInfo("Npgsql", "2012")).StoreModel;
            EntityType flug = store.Container.EntitySets.Single(s => s.Table == "Flug_Table").ElementType;
            Assert.Equal("FlugNr", flug.KeyProperties.Single().Name);
            Assert.Equal("datetime2", store.Container.EntitySets.Single(s => s.Table == "Pilot_Table").ElementType.Properties["FlugscheinSeit"].TypeName);
            // FlugConfiguration is added only to the first builder, so the Abflugdatum column is
            // expected there and not in the second.
            Assert.Equal(builder == conventions, flug.Properties.Contains("Abflugdatum"));
        }
    }
}
