// Stand-in for the MongoDB server: listens on 127.0.0.1 at --port (default 27017), holds the one user
// given by --user and --password, and answers the wire protocol as the driver speaks it (the OP_QUERY
// handshake and OP_MSG): hello/isMaster, SCRAM-SHA-256 authentication and ping. It logs to standard
// output only, and ends on SIGINT.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

const int OpReply = 1;
const int OpQuery = 2004;
const int OpMsg = 2013;
int port = 27017;
string user = null;
string password = null;
int connections = 0;
int replies = 0;
for (int i = 0; i < args.Length - 1; i++)
{
    switch (args[i])
    {
        case "--port":
            port = int.Parse(args[i + 1]);
            break;
        case "--user":
            user = args[i + 1];
            break;
        case "--password":
            password = args[i + 1];
            break;
    }
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("mongod stand-in {0} listening on 127.0.0.1:{1}", Environment.ProcessId, port);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    int id = Interlocked.Increment(ref connections);
    Console.WriteLine("connection {0} from {1}", id, client.Client.RemoteEndPoint);
    _ = Task.Run(() => Serve(client, id));
}

void Serve(TcpClient client, int id)
{
    var conversation = new Conversation(id, user, password);
    var header = new byte[16];
    using (client)
    using (NetworkStream stream = client.GetStream())
    {
        try
        {
            while (true)
            {
                stream.ReadExactly(header);
                var message = new byte[BinaryPrimitives.ReadInt32LittleEndian(header) - header.Length];
                stream.ReadExactly(message);
                int opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));

                // OP_QUERY: flags, collection name, skip and count precede the command; OP_MSG: flags and section kind 0.
                int start = opCode == OpQuery ? Array.IndexOf(message, (byte)0, 4) + 9 : 5;
                var command = BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(message, start, message.Length - start));
                byte[] body = Answer(command, conversation, id).ToBson();

                var reply = new MemoryStream();
                var writer = new BinaryWriter(reply);
                writer.Write(0);
                writer.Write(Interlocked.Increment(ref replies));
                writer.Write(BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4)));
                writer.Write(opCode == OpQuery ? OpReply : OpMsg);
                writer.Write(0);
                if (opCode == OpQuery)
                {
                    // Cursor id, starting from, number returned.
                    writer.Write(0L);
                    writer.Write(0);
                    writer.Write(1);
                }
                else
                {
                    writer.Write((byte)0);
                }

                writer.Write(body);
                writer.Seek(0, SeekOrigin.Begin);
                writer.Write((int)reply.Length);
                stream.Write(reply.ToArray());
            }
        }
        catch (IOException)
        {
            Console.WriteLine("connection {0} closed", id);
        }
    }
}

BsonDocument Answer(BsonDocument command, Conversation conversation, int id)
{
    string name = command.GetElement(0).Name;
    switch (name)
    {
        case "hello":
        case "isMaster":
        case "ismaster":
            var hello = new BsonDocument
            {
                { "isWritablePrimary", true },
                { "helloOk", true },
                { "maxBsonObjectSize", 16 * 1024 * 1024 },
                { "maxMessageSizeBytes", 48000000 },
                { "maxWriteBatchSize", 100000 },
                { "localTime", DateTime.UtcNow },
                { "connectionId", id },
                { "minWireVersion", 0 },
                { "maxWireVersion", 21 },
                { "ok", 1 },
            };

            // Asked as "<database>.<user>".
            if (command.TryGetValue("saslSupportedMechs", out BsonValue asked) && asked.AsString.Split('.', 2).Last() == user)
            {
                hello.Add("saslSupportedMechs", new BsonArray { "SCRAM-SHA-256" });
            }

            return hello;
        case "saslStart":
            return conversation.Start(command["mechanism"].AsString, command["payload"].AsByteArray);
        case "saslContinue":
            return conversation.Continue(command["payload"].AsByteArray);
        case "ping":
            return new BsonDocument("ok", 1);
        default:
            return Conversation.Failure(59, "CommandNotFound", "no such command: '" + name + "'");
    }
}

/// <summary>
/// The server's side of one connection's SCRAM-SHA-256 conversation (RFC 7677).
/// </summary>
internal class Conversation
{
    private const int Iterations = 15000;
    private readonly int _id;
    private readonly string _user;
    private readonly string _password;
    private string _clientFirstBare;
    private string _serverFirst;
    private string _nonce;
    private byte[] _saltedPassword;

    public Conversation(int id, string user, string password)
    {
        _id = id;
        _user = user;
        _password = password;
    }

    public static BsonDocument Failure(int code, string codeName, string message)
    {
        return new BsonDocument { { "ok", 0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };
    }

    /// <summary>
    /// Answers the client's first message, "n,,n=user,r=nonce", with the salt and iteration count.
    /// </summary>
    public BsonDocument Start(string mechanism, byte[] payload)
    {
        string clientFirst = Encoding.UTF8.GetString(payload);
        _clientFirstBare = clientFirst.Substring(clientFirst.IndexOf(",,", StringComparison.Ordinal) + 2);
        Dictionary<string, string> fields = Fields(_clientFirstBare);
        string name = fields["n"].Replace("=2C", ",").Replace("=3D", "=");
        if (mechanism != "SCRAM-SHA-256" || name != _user)
        {
            return Failed(name);
        }

        byte[] salt = RandomNumberGenerator.GetBytes(16);
        _nonce = fields["r"] + Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
        _saltedPassword = Rfc2898DeriveBytes.Pbkdf2(_password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        _serverFirst = "r=" + _nonce + ",s=" + Convert.ToBase64String(salt) + ",i=" + Iterations;
        return Reply(false, _serverFirst);
    }

    /// <summary>
    /// Checks the client's proof against the salted password and answers with the server's signature.
    /// </summary>
    public BsonDocument Continue(byte[] payload)
    {
        string clientFinal = Encoding.UTF8.GetString(payload);
        int proofAt = clientFinal.LastIndexOf(",p=", StringComparison.Ordinal);
        if (_saltedPassword == null || proofAt < 0)
        {
            return Failed(_user);
        }

        string withoutProof = clientFinal.Substring(0, proofAt);
        byte[] proof = Convert.FromBase64String(clientFinal.Substring(proofAt + 3));
        byte[] authMessage = Encoding.UTF8.GetBytes(_clientFirstBare + "," + _serverFirst + "," + withoutProof);
        byte[] storedKey = SHA256.HashData(HMACSHA256.HashData(_saltedPassword, "Client Key"u8));
        byte[] clientSignature = HMACSHA256.HashData(storedKey, authMessage);
        byte[] clientKey = proof.Zip(clientSignature, (a, b) => (byte)(a ^ b)).ToArray();
        if (Fields(withoutProof)["r"] != _nonce || !SHA256.HashData(clientKey).SequenceEqual(storedKey))
        {
            return Failed(_user);
        }

        byte[] serverSignature = HMACSHA256.HashData(HMACSHA256.HashData(_saltedPassword, "Server Key"u8), authMessage);
        Console.WriteLine("connection {0} authenticated as {1}", _id, _user);
        return Reply(true, "v=" + Convert.ToBase64String(serverSignature));
    }

    private static Dictionary<string, string> Fields(string message)
    {
        return message.Split(',').ToDictionary(field => field.Substring(0, 1), field => field.Substring(2));
    }

    private static BsonDocument Reply(bool done, string payload)
    {
        return new BsonDocument
        {
            { "conversationId", 1 },
            { "done", done },
            { "payload", new BsonBinaryData(Encoding.UTF8.GetBytes(payload)) },
            { "ok", 1 },
        };
    }

    private BsonDocument Failed(string name)
    {
        Console.WriteLine("connection {0} authentication failed for {1}", _id, name);
        return Failure(18, "AuthenticationFailed", "Authentication failed.");
    }
}
