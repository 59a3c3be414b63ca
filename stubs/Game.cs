using System;
using System.IO;

// Заглушка игры для проверок вне Windows: пишет аргументы, с которыми её запустили, в args.txt рядом с собой и выходит.
public static class Game
{
    public static void Main(string[] args)
    {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "args.txt"), string.Join(" ", args));
    }
}
