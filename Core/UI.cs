/*
 * Renders command output with Spectre.Console. BeautifyExtensions wraps text in markup style tags
 * and prints it. UITables builds tables for deployed runlets, datasources and datasource catalog
 * entries, colouring runlets by canal through CanalTableColor. Display names, canals, statuses and
 * parameter keys and values are escaped or placed in plain Text cells, so a '[' in them is shown
 * rather than parsed as markup.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Blacksmith.Cli.Commands.Pipeline.Models;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.Cli.Models.Dto;
using Blacksmith.Common.Extensions;
using Spectre.Console;

namespace Blacksmith.Cli.UI.SpectreConsole
{
    /// <summary>
    /// Writes text as Spectre markup. Both formatters are Spectre styles and apply together, so
    /// ("deepskyblue1", "bold") is bold deep sky blue; with neither the text is left as it is.
    /// </summary>
    public static class BeautifyExtensions
    {
        /// <summary>
        /// Joins the two styles with a space and trims. ("green", "") gives "[green]text[/]", while
        /// ("", "") gives the text itself. A null text becomes "" when unstyled and an empty styled
        /// span otherwise.
        /// </summary>
        public static string BeautifyReturn(this string? text, string formatter = "", string darkFormatter = "")
        {
            var style = $"{formatter} {darkFormatter}".Trim();
            return style.Length == 0 ? text ?? "" : $"[{style}]{text}[/]";
        }

        public static void Beautify(this string? text, string formatter = "", string darkFormatter = "") =>
            AnsiConsole.Markup(text.BeautifyReturn(formatter, darkFormatter));

        public static void BeautifyLine(this string? text, string formatter = "", string darkFormatter = "") =>
            AnsiConsole.MarkupLine(text.BeautifyReturn(formatter, darkFormatter));

        /// <summary>Like <see cref="BeautifyLine"/>, for text that may hold '[' or ']'.</summary>
        public static void BeautifyLineEscapeMarkup(this string? text, string formatter = "", string darkFormatter = "") =>
            Markup.Escape(text ?? "").BeautifyLine(formatter, darkFormatter);
    }

    public static class AnsiConsoleHelper
    {
        /// <summary>Asks a yes/no question and ends the command when the answer is no.</summary>
        public static void Confirm(string message, bool defaultValue = true)
        {
            // A declined confirmation ends the process with exit code 0, a normal exit, so nothing
            // after the prompt runs.
            if (!AnsiConsole.Confirm(message, defaultValue)) Environment.Exit(0);
        }
    }

    public static class CanalTableColor
    {
        /// <summary>
        /// Case-insensitive match on the canal name: "Egress" gives DeepSkyBlue1, and null or any
        /// unknown canal falls back to grey.
        /// </summary>
        public static Color GetColor(string canal) => canal?.ToLower() switch
        {
            "ingress" => Color.Green,
            "processor" => Color.Yellow,
            "egress" => Color.DeepSkyBlue1,
            _ => Color.Grey
        };
    }

    public static class UITables
    {
        /// <summary>
        /// Keys listed here sort first in this order (index 0 to 2). Every other parameter gets
        /// index 3 and, because OrderBy is stable, keeps its original order after them.
        /// </summary>
        private static readonly string[] LeadingParameters = { "runletName", "displayName", "pipelineId" };

        /// <summary>Adds one box a runlet, in its canal's colour, with its parameters.</summary>
        public static void RunletTables(this Table runletsTable, Dictionary<string, RunningRunletModel> runningRunlets)
        {
            foreach (var (runletId, runlet) in runningRunlets)
            {
                var color = CanalTableColor.GetColor(runlet.canal);
                var markupColor = color.ToMarkup();

                var runletTable = new Table().BorderColor(color);
                runletTable.Width = 70;
                runletTable.AddColumn($"{runlet.runletName} ({runletId})".BeautifyReturn(markupColor, "bold"));
                runletTable.AddEmptyRow();
                runletTable.AddRow($"Display Name   : [{markupColor}]{Markup.Escape(runlet.displayName)}[/]");
                runletTable.AddRow($"Canal          : [{markupColor}]{Markup.Escape(runlet.canal)}[/]");
                runletTable.AddRow($"Status         : [{markupColor}]{Markup.Escape(runlet.status)}[/]");
                runletTable.AddEmptyRow();

                var parametersTable = new Table().BorderColor(color).AddColumn("Parameter").AddColumn("Value");
                // The runlet's name, display name and pipeline come first, then the others.
                var parameters = runlet.parameters
                    .OrderBy(x => Array.IndexOf(LeadingParameters, x.Key) is var index and >= 0 ? index : LeadingParameters.Length);
                foreach (var (key, value) in parameters)
                {
                    parametersTable.AddRow(
                        new Markup($"[{markupColor}]{Markup.Escape(key)}[/]"),
                        new Markup($"[{markupColor}]{Markup.Escape(value.JsonElementToString())}[/]"));
                }
                // A Table is itself renderable, so the whole parameter table nests as a single row
                // of the runlet's box.
                runletTable.AddRow(parametersTable);

                // Each runlet box becomes one row of the caller's table; rendering runletsTable is
                // left to the caller.
                runletsTable.AddRow(runletTable);
            }
        }

        /// <summary>One row a runlet: id, names, canal and live status.</summary>
        public static Table RunletsSimpleTable(Dictionary<string, RunningRunletModel> runningRunlets)
        {
            var table = new Table();
            foreach (var column in new[] { "Running Runlet Id", "Runlet Name", "Display Name", "Canal", "Status" })
                table.AddColumn(column.BeautifyReturn("deepskyblue1"));

            foreach (var (runletId, runlet) in runningRunlets)
            {
                // Names and status go into Text cells, which are never parsed as markup; the canal
                // is escaped before being wrapped in its canal colour.
                table.AddRow(new Markup(runletId.BeautifyReturn("green")), new Text(runlet.runletName), new Text(runlet.displayName),
                    new Markup(Markup.Escape(runlet.canal).BeautifyReturn(CanalTableColor.GetColor(runlet.canal).ToMarkup())),
                    new Text(runlet.status));
            }
            return table;
        }

        /// <summary>One datasource as a table of its fields, or as JSON.</summary>
        public static void PrettyDatasource(KeyValuePair<string, JsonObject> datasource, bool showJson)
        {
            // JSON mode prints the fields with the shared indented options, or "{}" for a null
            // value, and skips the table.
            if (showJson)
            {
                AnsiConsole.WriteLine(datasource.Value?.ToJsonString(JsonSerializerTool.Options) ?? "{}");
                return;
            }

            var table = new Table()
                .AddColumn("Datasource Id".BeautifyReturn("deepskyblue1", "bold"))
                .AddColumn(Markup.Escape(datasource.Key ?? "").BeautifyReturn("green"));
            // Each field becomes one row; a JSON null value shows as an empty cell.
            foreach (var (key, value) in datasource.Value ?? new JsonObject())
                table.AddRow(new Text(key, new Style(Color.RosyBrown)), new Text(value?.ToString() ?? "", new Style(Color.Yellow2)));

            AnsiConsole.Write(table);
        }

        /// <summary>One catalog option: its description and parameters, or its JSON.</summary>
        public static void PrettyPrintDatasourceMetadata(string typeName, string optionName,
            KeyValuePair<string, DatasourceMetadataDto> metadata, bool showJson)
        {
            if (showJson)
            {
                AnsiConsole.WriteLine(JsonSerializer.Serialize(metadata.Value, JsonSerializerTool.Options));
                return;
            }

            var parametersTable = new Table()
                .AddColumn("Parameter".BeautifyReturn("green", "bold"))
                .AddColumn("Description".BeautifyReturn("green", "bold"));
            // A missing metadata value or Parameters dictionary gives a table with headers and no
            // rows.
            foreach (var (key, value) in metadata.Value?.Parameters ?? new())
                parametersTable.AddRow(new Text(key, new Style(Color.RosyBrown)), new Text(value ?? "", new Style(Color.Yellow2)));

            // Type and option are escaped together as the title, e.g. "sql : read"; the
            // description row comes first, then the nested parameters table.
            var table = new Table().AddColumn(Markup.Escape($"{typeName} : {optionName}").BeautifyReturn("deepskyblue1", "bold"));
            table.AddRow(new Text(metadata.Value?.Description ?? ""));
            table.AddRow(parametersTable);
            AnsiConsole.Write(table);
        }
    }
}
