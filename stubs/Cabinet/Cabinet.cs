// Stand-in for the game cabinet (the game itself is not rebuilt): a native executable named Cabinet,
// so that the service finds it by name, which runs until it is ended.
System.Console.WriteLine("Cabinet stand-in running");
System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
