/*
 * Posts stage results to a common chat channel. On registration it connects the chat module if
 * needed. A successful connection subscribes to the channel, and the subscription result sets the
 * activated flag. Stage.Finished then formats a message with the stored user name and stage
 * number, and Send drops it unless activated is set.
 */
using UnityEngine;
using System;
using LodeRunner;
using Melvezo;
using ExitGames.Client.Photon;
using Model = LodeRunner.Model;


public class PeerCommController : Module
{
    const float NOTIFICATION_INTERVAL = 10;
    const string CHANNEL = "Common";


    // inejctions
    [Injection]
    PhotonChatModule chatModule = null;


    // fields
    bool activated = false;
    float lastNotificationTime = 0;



    public override void OnRegistered()
    {
        // Connect is only requested from the uninitialized or disconnected states, so registering
        // while a connection is already underway does not start a second one.
        if(chatModule.State == ExitGames.Client.Photon.Chat.ChatState.Uninitialized ||
            chatModule.State == ExitGames.Client.Photon.Chat.ChatState.Disconnected)
        {
            chatModule.Connect();
        }
    }
    
    [Handler]
    void Handler(PhotonChatModule.Connected msg)
    {
        if(msg.Connection == false)
        {
            // On failure nothing is subscribed, so activated stays false and every later Send is
            // ignored.
            Debug.LogError("PeerCommController.Handler(): Connection Failed. ");
            return;
        }
        
        chatModule.Subscribe(new string[] { CHANNEL });
    }
    
    [Handler(CHANNEL)]
    void Handler(PhotonChatModule.Subscribed msg)
    {
        // Follows the subscribe result, so a failed subscription keeps messages from being sent.
        activated = msg.Connection;
    }

    [Handler]
    void Handler(Stage.Finished msg)
    {
        string name = Model.Storage.UserName;
        int stage = msg.StageNumber;
        if(msg.Cleared)
            Send(string.Format("{0}가 {1} 스테이지를 클리어했습니다.", name, stage));
        else
            Send(string.Format("{0}가 {1} 스테이지를 클리어하는데 실패하였습니다.", name, msg.StageNumber.ToString()));
    }
    
    [Handler(CHANNEL)]
    void Handler(PhotonChatModule.MessageReceived msg)
    {
    }    

    void Send(string str)
    {
        // Messages raised before the subscription completes are dropped, not queued.
        if(activated == false)
            return;
        
        chatModule.Send(CHANNEL, str);
    }
}
