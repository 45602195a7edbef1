using System.Buffers.Binary;
using System.Security.Cryptography;

namespace RalviTec.Core.Agent;
