global using System;
global using System.CommandLine;
global using System.Drawing;
global using System.Threading.Tasks;

global using Blacksmith.Cli.Core;
global using Blacksmith.Cli.Core.Exceptions;
global using Blacksmith.Cli.Core.Extensions;
global using Blacksmith.Cli.Core.Abstractions;
global using Blacksmith.Cli.Core.Supports.Tools;
global using Blacksmith.Cli.UI.SpectreConsole;
global using Blacksmith.Cli.Constants;

global using Colorful;
global using Console = Colorful.Console;
