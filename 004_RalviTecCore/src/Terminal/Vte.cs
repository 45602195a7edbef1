namespace RalviTec.Core.Terminal;
