// Сервер-заглушка вместо сервера продукта: dotnet run -- --Port 5080 --Email user@example.com --DayLimitKop 10000
WinTools.StandIn.StandIn.Create(args).Run();
