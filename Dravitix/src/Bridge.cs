using System.Threading.Channels;
using Android.Emulation.Control;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using Google.Protobuf.WellKnownTypes;

namespace Dravitix;

/// <summary>
/// Drives one emulator's gRPC lifecycle — translating protobufs only, nothing
/// backend-specific. The receive loop and input loop share a linked
/// cancellation token, and when either ends (or the caller cancels), the
/// token cancels both.
/// </summary>
public static class Bridge
{
    public static async Task RunAsync(
        Connection connection,
        ChannelReader<InputEvent> input,
        Func<ByteString, Task> onFrame,
        CancellationToken cancel)
    {
        // Plain HTTP to loopback only; null lifts the receive size limit, since a full RGB888
        // frame can exceed the default cap.
        using var channel = GrpcChannel.ForAddress($"http://127.0.0.1:{connection.GrpcPort}",
            new GrpcChannelOptions { Credentials = ChannelCredentials.Insecure, MaxReceiveMessageSize = null });
        var client = new EmulatorController.EmulatorControllerClient(channel);
        // Every call carries the bearer token; without it the control service rejects the streams.
        var headers = new Metadata { { "authorization", "Bearer " + connection.Token } };
        var format = new ImageFormat
        {
            Format = ImageFormat.Types.ImgFormat.Rgb888,
            Width = (uint)Engine.Width,
            Height = (uint)Engine.Height,
        };

        using var scope = CancellationTokenSource.CreateLinkedTokenSource(cancel);

        var receive = ReceiveScreenAsync(client, format, headers, onFrame, scope.Token);
        var send = SendInputAsync(client, input, headers, scope.Token);

        // Whichever loop ends first decides: cancel the linked scope so the
        // other loop stops too, then surface the first loop's outcome.
        var first = await Task.WhenAny(receive, send);
        // Cancel before awaiting: the loop still running only stops through this token, so
        // awaiting first without it could leave the other stream open.
        scope.Cancel();
        // Rethrows the first loop's fault or cancellation; the other task is never awaited, so its
        // exception is dropped.
        await first;
    }

    private static async Task ReceiveScreenAsync(
        EmulatorController.EmulatorControllerClient client,
        ImageFormat format,
        Metadata headers,
        Func<ByteString, Task> onFrame,
        CancellationToken cancel)
    {
        using var call = client.streamScreenshot(format, headers, cancellationToken: cancel);
        // MoveNext returns false when the emulator closes the stream, ending this loop normally.
        while (await call.ResponseStream.MoveNext(cancel))
        {
            // Awaiting the callback applies backpressure: the next frame is not read until this
            // one is handled.
            await onFrame(call.ResponseStream.Current.Image_);
        }
    }

    private static async Task SendInputAsync(
        EmulatorController.EmulatorControllerClient client,
        ChannelReader<InputEvent> input,
        Metadata headers,
        CancellationToken cancel)
    {
        using var call = client.streamInputEvent(headers, cancellationToken: cancel);
        // Ends when the channel writer completes, which also ends RunAsync and cancels the screen
        // stream.
        await foreach (var e in input.ReadAllAsync(cancel))
        {
            await call.RequestStream.WriteAsync(e, cancel);
        }
    }
}
