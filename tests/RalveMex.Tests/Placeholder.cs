namespace RalveMex.Tests;
