// The namespaces that MainWindow.ModImport.cs uses without using directives of its own.
global using Avalonia;
global using Avalonia.Controls;
global using Avalonia.Input;
global using Avalonia.Interactivity;
global using Avalonia.Media;
global using System.ComponentModel;
global using System.Globalization;
global using Outbreak.Launcher.Desktop.Compatibility;
