/*
 * Declares the application's Program class, which has no members.
 */
using System.Windows;
using HexSimApp.Simulation;

namespace HexSimApp
{
    public class Program
    {
    }
}
