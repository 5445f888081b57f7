// Reads the log4net section of App.config the first time App asks for a logger.
[assembly: log4net.Config.XmlConfigurator]
