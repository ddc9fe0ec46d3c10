// 替身服务的入口（占位，见 README）。
Console.WriteLine("RalveMexService stand-in");
