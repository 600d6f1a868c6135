using RALNONO.Common.Net.Mail;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace RALNONO.Common.Net {
    public class Pop3Client {
        /// <summary>
        /// Open moves NON to AUTHORIZATION, Authorization moves it to TRANSACTION, and Quit ends in
        /// UPDATE. Mailbox operations require TRANSACTION.
        /// </summary>
        public enum Pop3State {
            NON,            // 接続されていない
            AUTHORIZATION,  // 認証状態
            TRANSACTION,    // トランザクション状態
            UPDATE          // 切断状態
        }


        // Parameters of client
        private string myServer;
        /// <summary>
        /// Holds the same numbers and sizes as myMailList, sorted by message number. It is rebuilt
        /// only when LIST is read.
        /// </summary>
        private MailList mailList = new MailList();
        private Int32 myPort;
        private string myName;
        private string myPassword;
        private bool apop;
        private bool asynchronous;
        private bool delete;
        // 
        private Socket mySocket;
        private Pop3SocketState mySocketState;
        // Collection of mail box
        private StringDictionary myMailList;
        // Collection of reserved mail data
        private MailCollection myMailBox;
        // Some parameter got from server
        private string timestamp;
        // 
        private Pop3State state;


        #region Constructors
        public Pop3Client( string server, string userName, string password ) {
            // 110 is the standard POP3 port.
            Initialize( server, 110, userName, password );
        }

        public Pop3Client( string server, Int32 port, string userName, string password ) {
            Initialize( server, port, userName, password );
        }

        private void Initialize( string server, Int32 port, string userName, string password ) {
            myServer = server;
            myPort = port;
            myName = userName;
            myPassword = password;

            mySocketState = new Pop3SocketState();

            myMailBox = new MailCollection();

            state = Pop3State.NON;
        }
        #endregion


        #region Properties
        /// <summary>
        /// Get/Set POP3 Server address
        /// </summary>
        public string Pop3Server {
            get { return myServer; }
            set { myServer = value; }
        }

        /// <summary>
        /// Get/Set Port of POP3
        /// </summary>
        public Int32 Port {
            get { return myPort; }
            set { myPort = value; }
        }

        /// <summary>
        /// Get UserName to access POP3 Server
        /// </summary>
        public string UserName {
            get { return myName; }
        }

        /// <summary>
        /// Get Password to access POP3 Server
        /// </summary>
        public string Password {
            get { return myPassword; }
        }

        /// <summary>
        /// Get/Set Flag if POP3Server use APOP
        /// </summary>
        public bool UseAPOP {
            get { return apop; }
            set { apop = value; }
        }

        /// <summary>
        /// Get/Set using asynchronous connection
        /// </summary>
        public bool Asynchronous {
            get { return asynchronous; }
            set { asynchronous = value; }
        }

        /// <summary>
        /// Get/Set Flag to delete mail data from POP3 server
        /// </summary>
        public bool Delete {
            get { return delete; }
            set { delete = value; }
        }

        /// <summary>
        /// Getter method return list of items in mail box
        /// (Num of item, size)
        /// </summary>
        public StringDictionary MailList {
            // Null until GetMailList reads a non-empty mailbox. Quit resets it to null.
            get { return myMailList; }
        }
        
        //STRING_DICTIONARY To ARRAYLIST VERSION
        /// <summary>
        /// Getter method return list of items in mail box [ArrayList version]
        /// </summary>
        public MailList MailList2 {
            get { return mailList; }
        }

        /// <summary>
        /// Access method of all stocked mails
        /// </summary>
        public MailCollection MailBox {
            get { return myMailBox; }
        }
        #endregion


        #region Open connection, etc.
        /// <summary>
        /// Open connection with POP3 server
        /// </summary>
        public void Open() {
            if( mySocket != null ) {
                // A client that is still open has to be quit before it can be opened again.
                throw new Pop3ConnectException();
            }

            mySocket = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
            mySocketState.Socket = mySocket;
            mySocketState.Command = Pop3Commands.CONNECT;

            try {
                // The first IPv4 address resolved for the server is used. The socket is IPv4 only.
                SocketCorresponder.Connect( mySocketState, new IPEndPoint( Array.Find( Dns.GetHostAddresses( myServer ), a => a.AddressFamily == AddressFamily.InterNetwork ), myPort ), asynchronous );
                ReceiveData( "\r\n" );
                // Get timestamp from initial message of POP3 for using APOP
                timestamp = Pop3MessageParser.GetTimestamp( mySocketState.MessageBuilder.ToString() );
                // A greeting without a timestamp fails Open only when APOP is used.
                if( timestamp == string.Empty && UseAPOP ) {
                    throw new Exception();
                }
                state = Pop3State.AUTHORIZATION;
            } catch( Exception e ) {
                // Every failure during connect surfaces as Pop3ConnectException with the cause as
                // inner exception. The socket is released, so Open can be called again.
                mySocket.Close();
                mySocket = null;
                throw new Pop3ConnectException( e );
            }
        }
        #endregion


        #region Authorization
        /// <summary>
        /// Authorization in POP3 Server
        /// </summary>
        public void Authorization() {
            if( mySocket == null || !mySocket.Connected ) {
                throw new Pop3AuthorizeException( "POP3 Serverに接続されていません。" );
            }
            if( state != Pop3State.AUTHORIZATION ) {
                // Calling this again after a successful login does nothing.
                return;
            }

            try {
                if( apop ) {
                    // Use APOP
                    MD5CryptoServiceProvider md = new MD5CryptoServiceProvider();
                    // The APOP digest is MD5 over the greeting timestamp followed by the password,
                    // as ASCII bytes.
                    byte[] digest = md.ComputeHash( new ASCIIEncoding().GetBytes( timestamp + myPassword ) );
                    // Converts the hash to lowercase hex without separators. For example, bytes 9E
                    // and 10 print as "9E-10" and are sent as "9e10".
                    string hashedPassword = BitConverter.ToString( digest ).ToLower().Replace( "-", "" );
                    md.Clear();

                    mySocketState.Command = Pop3Commands.APOP;
                    SocketCorresponder.Send( mySocketState, "APOP", myName + " " + hashedPassword, asynchronous );
                    ReceiveData( "\r\n" );
                    if( !mySocketState.MessageBuilder.ToString().StartsWith( "+OK" ) ) {
                        throw new Exception();
                    }
                } else {
                    // Use USER-PASS command
                   
                    mySocketState.Command = Pop3Commands.USER;
                    SocketCorresponder.Send( mySocketState, "USER", myName, asynchronous );
                    ReceiveData( "\r\n" );
                    if( !mySocketState.MessageBuilder.ToString().StartsWith( "+OK" ) ) {
                        throw new Exception( "ユーザー名が間違っています。" );
                    }

                    mySocketState.Command = Pop3Commands.PASS;
                    SocketCorresponder.Send( mySocketState, "PASS", myPassword, asynchronous );
                    ReceiveData( "\r\n" );                    
                    if( !mySocketState.MessageBuilder.ToString().StartsWith( "+OK" ) ) {
                        throw new Exception( "パスワードが間違っています。" );
                    }
                }
                state = Pop3State.TRANSACTION;
            } catch( Exception e ) {
                // Only the message is kept. The original exception type and stack are not passed
                // on.
                throw new Pop3AuthorizeException( e.Message );
            }
        }

        /// <summary>
        /// Get mail box list
        /// </summary>
        public void GetMailList() {
            if( mySocket == null || !mySocket.Connected ) {
                throw new Pop3Exception( "POP3 Serverに接続されていません。" );
            }
            if( state != Pop3State.TRANSACTION ) {
                throw new Pop3Exception( "POP3 Serverに認証されていません。" );
            }

            try {
                mySocketState.Command = Pop3Commands.STAT;
                SocketCorresponder.Send( mySocketState, "STAT", string.Empty, asynchronous );
                ReceiveData( "\r\n" );
                
                string number = mySocketState.MessageBuilder.ToString();
                // A count of -1 means the STAT reply could not be parsed.
                int count = Pop3MessageParser.GetMessageCount( number );
                if( count == -1 ) {
                    throw new Exception("メッセージのリストを取得できませんでした。");
                }
                // With an empty mailbox, MailList and MailList2 keep whatever they held before.
                if( count == 0 ) {
                    // If there is no message, leave this method
                    return;
                }

                mySocketState.Command = Pop3Commands.LIST;
                SocketCorresponder.Send( mySocketState, "LIST", string.Empty, asynchronous );
                // The LIST reply is multi-line and ends with a line holding only a dot.
                ReceiveData( "\r\n.\r\n" );
                
                string list = mySocketState.MessageBuilder.ToString();
                // Cleared before refilling, so entries from an earlier call do not remain.
                mailList.Clear();
                myMailList = Pop3MessageParser.GetMessageList( list );
                if( myMailList == null ) {
                    throw new Exception("メッセージのリストを取得できませんでした。");
                }
                
                //--------------------------
                // HASH To ARRAY VERSION
                //--------------------------
                foreach( string key in myMailList.Keys ) {
                    mailList.Add( new MailListItem( key, myMailList[key] ) );
                }
                // The dictionary has no order, so the list is sorted by message number afterwards.
                mailList.SortByNumber();
                //--------------------------
            } catch( Exception e ) {
                throw new Pop3Exception( e );
            }
        }

        /// <summary>
        /// Retrieve mail data of specified item
        /// </summary>
        /// <param name="number">Target mail item</param>
        public MailData GetMailData( string number ) {
            if( mySocket == null || !mySocket.Connected ) {
                throw new Pop3Exception("POP3 Serverに接続されていません。");
            }
            if( state != Pop3State.TRANSACTION ) {
                throw new Pop3Exception("POP3 Serverに認証されていません。");
            }
            // Returns null when GetMailList has not run or the number is not in the list, without
            // contacting the server.
            if( myMailList == null || myMailList[number] == null ) {
                // No mail item
                return null;
            }

            try {
                mySocketState.Command = Pop3Commands.RETR;
                SocketCorresponder.Send( mySocketState, "RETR", number, asynchronous );
                ReceiveData( "\r\n.\r\n" );
                string recvMessage = mySocketState.MessageBuilder.ToString();
                MailData mailData = Pop3MessageParser.GetMailMessage( recvMessage );
                if( mailData == null ) {
                    throw new Exception();
                }
                // The message is stored before deletion is attempted, so it stays in MailBox even
                // if DELE fails.
                myMailBox.Add( mailData );
                if( !delete ) {
                    return mailData;
                }

                // ﾒｰﾙ削除をONにしていたら、受信ﾒｰﾙを削除する
                mySocketState.Command = Pop3Commands.DELE;
                // DELE only marks the message. The server removes it when the session ends with
                // QUIT, and CancelDelete (RSET) clears the marks before that.
                SocketCorresponder.Send( mySocketState, "DELE", number, asynchronous );
                ReceiveData( "\r\n" );
                string deleteMessage = mySocketState.MessageBuilder.ToString();
                if( !deleteMessage.StartsWith( "+OK" ) ) {
                    throw new Exception();
                }
                // Only MailList loses the entry. MailList2 still lists the number.
                myMailList.Remove( number );
                return mailData;
            } catch( Exception e ) {
                throw new Pop3Exception( e );
            }
        }

        /// <summary>
        /// Get all items of mail in mailbox
        /// As storing in MailBox property
        /// </summary>
        public void GetAllMailData() {
            if( mySocket == null || !mySocket.Connected ) {
                throw new Pop3Exception( "POP3 Serverに接続されていません。");
            }
            if( state != Pop3State.TRANSACTION ) {
                throw new Pop3Exception( "POP3 Serverに認証されていません。");
            }
            if( myMailList == null ) {
                return;
            }

            try {
                // The keys are copied first because GetMailData removes entries from myMailList
                // when Delete is on. Enumerating the dictionary while it changes would throw.
                List<string> keys = new List<string>();
                foreach( string key in myMailList.Keys ) {
                    keys.Add( key );
                }
                foreach( string number in keys ) {
                    GetMailData( number );
                }
            } catch( Exception e ) {
                throw e;
            }
        }

        /// <summary>
        /// Cancel deleting mail
        /// </summary>
        public void CancelDelete() {
            if( mySocket == null || !mySocket.Connected ) {
                throw new Pop3Exception("POP3 Serverに接続されていません。");
            }
            if( state != Pop3State.TRANSACTION ) {
                throw new Pop3Exception( "POP3 Serverに認証されていません。");
            }

            try {
                mySocketState.Command = Pop3Commands.RSET;
                // RSET unmarks every message deleted in this session. It has no effect once Quit
                // has run.
                SocketCorresponder.Send( mySocketState, "RSET", string.Empty, asynchronous );
                ReceiveData( "\r\n" );
                if( !mySocketState.MessageBuilder.ToString().StartsWith( "+OK" ) ) {
                    throw new Exception( "メッセージの削除をキャンセルできませんでした。");
                }
            } catch( Exception e ) {
                throw new Pop3Exception( e );
            }
        }

        /// <summary>
        /// Quit connection with POP3 server
        /// </summary>
        public void Quit() {
            // A socket the server has dropped is only closed, so Open can be called again.
            if( mySocket != null && !mySocket.Connected ) {
                mySocket.Close();
                mySocket = null;
            }
            if( mySocket == null ) {
                return;
            }

            try {
                SocketCorresponder.Send( mySocketState, "QUIT", string.Empty, asynchronous );
                ReceiveData( "\r\n" );
                string message = mySocketState.MessageBuilder.ToString();
                if( !message.StartsWith( "+OK" ) ) {
                    throw new Exception( "サーバーとの接続を正常に終了できませんでした。" );
                }
            } catch( Exception  e) {
                throw new Pop3Exception( e );
            } finally {
                // This always runs, so the socket is closed and the client can be opened again
                // even when QUIT fails.
                mySocket.Shutdown( SocketShutdown.Both );
                mySocket.Close();
                mySocket = null;
                mySocketState.Initialize();
                if( myMailList != null ) {
                    myMailList.Clear();
                    myMailList = null;
                }
                // MailBox keeps the retrieved messages after Quit. Only the mailbox list is
                // dropped.
                state = Pop3State.UPDATE;
            }
        }


        /// <summary>
        /// Receive message from POP3Server
        /// </summary>
        /// <param name="endOfData">Character for end of data</param>
        private void ReceiveData( string endOfData ) {
            int index;
            // Keeps reading until the buffer is longer than the terminator plus one character and
            // ends with it. Use "\r\n" for single-line replies and "\r\n.\r\n" for multi-line ones.
            do {
                SocketCorresponder.Receive( mySocketState, asynchronous );
                // A zero-byte read means the server closed the connection before the reply ended.
                if( mySocketState.ReadLength == 0 ) throw new SocketReceiveException();
                index = mySocketState.MessageBuilder.Length;
            } while( !(index > endOfData.Length + 1 && mySocketState.MessageBuilder.ToString( index - endOfData.Length, endOfData.Length ) == endOfData) );
        }
        #endregion
    }
}
