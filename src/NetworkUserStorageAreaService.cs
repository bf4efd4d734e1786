/*
 * Carries the add-in's pin, note, document, user and event operations to a user storage service
 * over a WCF client, as a single shared IUserStorageAreaProvider. Nearly every public operation
 * creates a fresh client with GetNewUSSClient, converts Common model objects to service contract
 * objects with the private Extract and Convert helpers, and runs the call through
 * ServiceHelper.Use. An unreachable endpoint becomes a logged failure value, usually with a
 * message box, while other errors surface as TelbenoServiceException. Reads page through results,
 * and pin and event reads can ask for differential citation signals, which are merged into the
 * returned pins or the events XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Xml;
using System.IO;
using System.Configuration;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Windows.Forms;
using Telbeno.Zalsatia.Helper;
using Telbeno.Zalsatia.Logger;
using Common = Telbeno.Zalsatia.Common;
using Telbeno.Zalsatia.ClientProxy;
using Telbeno.Zalsatia.UserStorageReference.UserStorageServiceReference;
using System.Diagnostics;
using Telbeno.Zalsatia.Versioning;
using Telbeno.Zalsatia.ExceptionHandler;
using Telbeno.Zalsatia.Diagnostics;

namespace Telbeno.Zalsatia.Services
{
    /// <summary>
    /// The constructor is private, so code outside the class reaches the one instance through
    /// Current. All callers therefore share its m_isConnected flag and its ItemPinned subscribers.
    /// </summary>
    public class NetworkUserStorageAreaService : Common.IUserStorageAreaProvider
    {
        /// <summary>
        /// Base service address. It is read from configuration on the first GetNewUSSClient call
        /// and kept for the life of the process. Because it is static, every client built
        /// afterwards uses the same base.
        /// </summary>
        private static string _endpointAddress;
        /// <summary>
        /// Becomes true after the first GetNewUSSClient call, so the app setting is read only once.
        /// A configuration change made later in the process is not picked up.
        /// </summary>
        private static bool _callOnlyOnce = false;
        /// <summary>
        /// Subscribers are kept in m_itemPinned through explicit accessors. PinItem raises the
        /// event after the service call returns, passing the same PinnedItem object the caller
        /// handed in.
        /// </summary>
        public event EventHandler<Common.PinAddedEventArgs> ItemPinned
        {
            add { m_itemPinned += value; }
            remove { m_itemPinned -= value; }
        }

        event EventHandler<Common.PinAddedEventArgs> m_itemPinned;
        #region Private Members
        /// <summary>
        /// Starts true. While it is false, GetPinCount returns 0 without calling the service and
        /// InsertEventsAsync sends nothing. Endpoint failures set it false, and most operations
        /// assign true again once their client call has returned.
        /// </summary>
        private bool m_isConnected = true;
        /// <summary>
        /// Passed as the first argument of every service call. Nothing in this class assigns it, so
        /// every call is made with true.
        /// </summary>
        private bool m_IsLocal = true;
        #endregion

        #region Singleton
        private static NetworkUserStorageAreaService current;

        public static NetworkUserStorageAreaService Current
        {
            // Creates the instance on first access and returns that same object on every later
            // access.
            get { return current ?? (current = new NetworkUserStorageAreaService()); }
        }
        /// <summary>
        /// Adds a trace file listener when running inside the task pane service process
        /// </summary>
        private NetworkUserStorageAreaService()
        {
            // Only a process named OfficeTaskPaneUIService gets a file listener; in any other
            // process the constructor does nothing. Trace.Listeners is process-wide, so after this
            // every Trace write in the process also goes to the file, and AutoFlush pushes each
            // write out without an explicit Flush.
            if (Process.GetCurrentProcess().ProcessName.Equals("OfficeTaskPaneUIService"))
            {
                // OpenOrCreate keeps an existing file and starts writing at its beginning, so
                // earlier content is overwritten from the start. The stream is handed to the
                // listener and is not disposed here.
                FileStream fs = new FileStream(Common.TelbenoConfiguration.TelbenoConfigurationInstance.TelbenoFolderPath + "\\LMOUSA.txt", FileMode.OpenOrCreate, FileAccess.ReadWrite);
                TextWriterTraceListener trace = new TextWriterTraceListener(fs);
                Trace.Listeners.Add(trace);
                Trace.AutoFlush = true;
            }
        }

        #endregion

        #region Private Helper methods

        /// <summary>
        /// Builds a new client for each call. The base address comes from the
        /// UsaBusinessServiceBaseAddress app setting, or a local named-pipe address when that
        /// setting is absent. The Windows domain and user name are appended, each after a dot, so
        /// the address differs per signed-in Windows user: a base ending in /Svc, domain DOM and
        /// user u1 gives an address ending in /Svc.DOM.u1.
        /// </summary>
        private static UserStorageServiceClient GetNewUSSClient()
        {
            // Configuration is read only on the first call. A setting that exists but is empty
            // leaves the address empty, and the check further down then picks the parameterless
            // constructor.
            if (!_callOnlyOnce)
            {
                if (ConfigurationManager.AppSettings["UsaBusinessServiceBaseAddress"] != null)
                {
                    _endpointAddress = ConfigurationManager.AppSettings["UsaBusinessServiceBaseAddress"];
                }
                ///if null set the config to default net pipe address
                else
                {
                    _endpointAddress = "net.pipe://localhost/ZalsatiaUsaService";
                }
            }
            _callOnlyOnce = true;
            // An empty address, which only comes from an empty app setting, falls back to the
            // parameterless client constructor and its default configured endpoint. A non-empty
            // one uses the named endpoint configuration with the per-user address.
            if (!string.IsNullOrEmpty(_endpointAddress))
                return new UserStorageServiceClient("ZalsatiaUsaNetPipe", _endpointAddress + "." + Environment.UserDomainName + "." + Environment.UserName);

            return new UserStorageServiceClient();

        }

        /// <summary>
        /// Would compare a citation in a list of pins to the citations in the new incoming list of pins and copy the 
        /// signals and "HasChanged" strigns from the existing citation to the new citation
        /// </summary>
        private static void RetainExistingShepSignalChange(Collection<Common.PinnedItem> existingPins, Collection<Common.PinnedItem> newPins)
        {
            // Pairs each new pin with every existing pin of the same PinId and keeps only the
            // pairs whose old citation is marked HasChanged. If the existing list holds two
            // entries for one PinId, both pairs are produced and the later one is applied last.
            var result=newPins.Join(existingPins,newItem=>newItem.PinId, oldItem => oldItem.PinId, (newItem, oldItem) => new { newItem, oldItem }).Where(e => e.oldItem.Citation.HasChanged).Select(e => new { NewCit = e.newItem.Citation, fetchedCit  = e.oldItem });
            
            foreach (var x in result)
            {
                // Copies the change mark and the new signal from the earlier fetch onto the
                // freshly loaded citation. For example, an existing pin X marked changed with
                // NewSignal 4 makes the reloaded pin X show changed with 4, although no
                // differential check ran for it. New pins with no old counterpart, or whose
                // counterpart is unchanged, keep their own values.
                if (x.fetchedCit.Citation != null && x.NewCit != null)
                {
                    x.NewCit.HasChanged = x.fetchedCit.Citation.HasChanged;
                    x.NewCit.NewSignal = x.fetchedCit.Citation.NewSignal;
                }
            }
        }

        /// <summary>
        /// Write events info in the specified XML format
        /// </summary>
        /// <param name="events">Events information</param>
        /// <returns>The XML</returns>
        private static string WriteEventsXml(List<ZalsatiaEvent> events)
        {
          // Signals are checked once for every citation event before any XML is written, so the
          // per-event lookup below searches the returned list instead of calling the service for
          // each event.
          var shepcits =  FetchCurrentCitationSignal(events);

            string xml;
            XmlTextWriter writer;
            using (StringWriter sw = new StringWriter(CultureInfo.CurrentCulture))
            {
                // The writer sends its output to the in-memory StringWriter. The root element is
                // Events, with one Event child per list item in list order, so an empty list
                // yields only an empty Events element.
                writer = new XmlTextWriter(sw);
                writer.WriteStartDocument();
                writer.WriteStartElement("Events");

                foreach (ZalsatiaEvent singleEvent in events)
                {
                    // <Event></Event>
                    writer.WriteStartElement("Event");

                    // <Id></Id>
                    writer.WriteStartElement("Id");
                    // Event ids are written as strings. ParentId follows in the same way, so the
                    // consumer can rebuild the event tree from the id pairs.
                    writer.WriteValue(singleEvent.EventID.ToString());
                    writer.WriteEndElement();

                    // <ParentId></ParentId>
                    writer.WriteStartElement("ParentId");
                    writer.WriteValue(singleEvent.ParentEventID.ToString());
                    writer.WriteEndElement();

                    // <ActionParameterType></ActionParameterType>
                    writer.WriteStartElement("ActionParameterType");
                    // This string selects which of the three branches below fills ActionParameter
                    // and Url. It is compared, exactly and case-sensitively, with the enum member
                    // names hyperLink and citation.
                    writer.WriteValue(singleEvent.EventActionParameterType);
                    writer.WriteEndElement();

                    // For links, ConvertToEventList stores the link text in EventText and the
                    // address in EventActionParameter. The text is therefore written as
                    // ActionParameter and the address as Url.
                    if (singleEvent.EventActionParameterType.Equals(Common.ZalsatiaActionParameterType.hyperLink.ToString()))
                    {
                        // <ActionParameter></ActionParameter>
                        writer.WriteStartElement("ActionParameter");
                        writer.WriteValue(singleEvent.EventText);
                        writer.WriteEndElement();

                        // <Url></Url>
                        writer.WriteStartElement("Url");
                        writer.WriteValue(singleEvent.EventActionParameter);
                        writer.WriteEndElement();
                    }
                    else if (singleEvent.EventActionParameterType.Equals(Common.ZalsatiaActionParameterType.citation.ToString()))
                    {
                        // <ActionParameter></ActionParameter>
                        writer.WriteStartElement("ActionParameter");
                        // Citation events write their caption as ActionParameter and add three
                        // signal elements, CurrentSignal, OldSignal and ShepUrl, which the other
                        // two branches leave out.
                        writer.WriteValue(singleEvent.EventCitationCaption);
                        writer.WriteEndElement();

                        // <Url></Url>
                        writer.WriteStartElement("Url");
                        writer.WriteValue(singleEvent.EventCitationUrl);
                        writer.WriteEndElement();

                        // <CurrentSignal></CurrentSignal>
                        int citSig = -100;
                        // citSig keeps -100 unless the differential check marked this citation as
                        // changed, and -100 selects the stored EventSignalID for CurrentSignal.
                        // Matching uses the exact CitationUniqueText, and Find returns the first
                        // match when several events share a citation.
                        var find = shepcits.Find(t => t.CitationUniqueText == singleEvent.EventCitation);
                        if (find != null)
                        {
                            if (find.HasChanged)
                            {
                               citSig= find.NewSignal;
                            }
                        }

                        writer.WriteStartElement("CurrentSignal");
                        // Example: an event stored with signal 3 whose citation now reports a
                        // change to 5 writes CurrentSignal 5 and OldSignal 3. When no change is
                        // found, both elements carry 3.
                        writer.WriteValue(citSig==-100?singleEvent.EventSignalID:citSig.ToString());
                        writer.WriteEndElement();

                        // <OldSignal></OldSignal>
                        writer.WriteStartElement("OldSignal");
                        // An empty stored signal is written as 0, the same value
                        // FetchCurrentCitationSignal uses when it parses an empty signal.
                        writer.WriteValue(string.IsNullOrEmpty(singleEvent.EventSignalID) ? "0" : singleEvent.EventSignalID);
                        writer.WriteEndElement();

                        // <ShepUrl></ShepUrl>
                        writer.WriteStartElement("ShepUrl");
                        // An empty or missing shep URL is written as an empty string, so every
                        // citation Event carries a ShepUrl element.
                        writer.WriteValue(string.IsNullOrEmpty(singleEvent.EventShepSignalUrl) ? "" : singleEvent.EventShepSignalUrl);
                        writer.WriteEndElement();
                    }
                    else
                    {
                        // <ActionParameter></ActionParameter>
                        writer.WriteStartElement("ActionParameter");
                        // Any other type writes the raw action parameter and an empty Url element,
                        // so every Event has both ActionParameter and Url.
                        writer.WriteValue(singleEvent.EventActionParameter);
                        writer.WriteEndElement();

                        // <Url></Url>
                        writer.WriteStartElement("Url");
                        writer.WriteValue(string.Empty);
                        writer.WriteEndElement();
                    }

                    // <Notes></Notes>
                    if (singleEvent.EventAction.Equals("Init"))
                    {
                        // Init events keep their text in EventText, which ConvertToEventList fills
                        // for Init events. Every other event writes its pin note here instead.
                        writer.WriteStartElement("Notes");
                        writer.WriteValue(singleEvent.EventText);
                        writer.WriteEndElement();
                    }
                    else
                    {
                        writer.WriteStartElement("Notes");
                        writer.WriteValue(singleEvent.EventNote);
                        writer.WriteEndElement();
                    }

                    // <ActionPerformed></ActionPerformed>
                    writer.WriteStartElement("ActionPerformed");
                    // The action name is written as stored, for example Init, which is the value
                    // the Notes choice above tests against.
                    writer.WriteValue(singleEvent.EventAction);
                    writer.WriteEndElement();

                    // <EventDateTime></EventDateTime>
                    writer.WriteStartElement("EventDateTime");
                    //Non Localized format
                    writer.WriteValue(singleEvent.EventDateTime);
                    writer.WriteEndElement();

                    // Closes the Event element that was opened at the top of the loop, after
                    // ActionPerformed and EventDateTime.
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                // The string is read inside the using block, before the StringWriter is disposed.
                xml = sw.ToString();
            }

            return xml;
        }

        /// <summary>
        /// Perform a deifferential to all of the citations associated with pins
        /// </summary>
        /// <param name="events">Events for signal fetch</param>
        /// <returns>Collection of citations with fetched signal</returns>
        private static List<Common.ZalsatiaCitation> FetchCurrentCitationSignal(List<ZalsatiaEvent> events)
        {
            // Builds one citation for each event that names a citation, starting from the stored
            // signal. Events with no citation text are skipped, so a list without any citation
            // events makes no service call.
            Collection<Common.ZalsatiaCitation> citations = new Collection<Common.ZalsatiaCitation>();
            List<ZalsatiaEvent> pins = events.FindAll(delegate(ZalsatiaEvent t) { return !string.IsNullOrEmpty(t.EventCitation); });

            foreach (var pin in pins)
            {
                // An empty EventSignalID counts as 0, as the XML writer writes it; Int32.Parse
                // throws on non-numeric text, and the exception leaves this method.
                citations.Add(new Common.ZalsatiaCitation { CitationUniqueText = pin.EventCitation, Signal = (Common.CitationSignal)(string.IsNullOrEmpty(pin.EventSignalID) ? 0 : Int32.Parse(pin.EventSignalID)) });
            }

            try
            {
                // The service call's result is read through these same citation objects: after
                // this method returns, WriteEventsXml reads HasChanged and NewSignal from them.
                if (citations.Count != 0)
                    ServiceClient.Current.GetDifferentialCitations(citations);
            }
            catch (Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException)
            {
                // A TelbenoServiceException from the signal check is ignored, so the citations
                // come back as they were built, without change information from the service.
                ;
            }
            catch(Exception)
            {
                // Any other exception goes on to the caller. For GetEventXml and GetActiveEventXml
                // that means their general catch, which wraps it in TelbenoServiceException.
                throw;
            }
            // Returns a List copy of the collection, because WriteEventsXml looks citations up
            // with List.Find.
            return citations.ToList();
        }

    /// <summary>
        /// Converts the stored pinned items into a collection of PinnedItem objects
        /// </summary>
        /// <param name="pins">Stored pinned items</param>
        /// <returns>Collection of PinnedItems</returns>
        private static Collection<Common.PinnedItem> ConvertToPinList(List<ZalsatiaPinnedItem> pins, bool checkShepSignalChange)
        {
            // Each stored pin becomes a new PinnedItem with its own new citation object, and the
            // order of the input list is kept.
            Collection<Common.PinnedItem> pinList = new Collection<Common.PinnedItem>();

            foreach (ZalsatiaPinnedItem pin in pins)
            {
                Common.PinnedItem pinnedItem = new Common.PinnedItem();
                pinnedItem.CurrentJurisdiction = new Common.Jurisdiction();
                pinnedItem.Description = pin.Description;
                // PinDocument must be a GUID string. Otherwise the Guid constructor throws and the
                // whole conversion fails, with no partial list returned.
                pinnedItem.DocumentId = new Guid(pin.PinDocument);
                // A missing trail is replaced with a fixed message, so Operation is never empty on
                // a converted pin.
                pinnedItem.Operation = string.IsNullOrEmpty(pin.PinTrail) ? "Pinned From trail is currently unavailable." : pin.PinTrail;
                pinnedItem.PinDateTime = pin.PinDateTime;
                pinnedItem.RawText = pin.RawText;
                pinnedItem.SearchText = pin.SearchText;
                pinnedItem.Title = pin.Title;
                pinnedItem.Url = pin.URL;
                pinnedItem.Citation = new Common.ZalsatiaCitation();
                pinnedItem.Citation.CitationDeliveryUrl = pin.DeliveryURL;
                // An empty stored signal maps to SignalNotFound. Otherwise Enum.Parse accepts
                // either the member name, as ExtractPinInformation writes it, or a numeric value,
                // and it throws on any other text.
                pinnedItem.Citation.Signal = string.IsNullOrEmpty(pin.PinSignal) ? Common.CitationSignal.SignalNotFound : (Common.CitationSignal)Enum.Parse(typeof(Common.CitationSignal), pin.PinSignal);
                // The stored pin URL serves as both the item's Url and the citation's permanent
                // URL.
                pinnedItem.Citation.CitationPermaUrl = pin.URL;
                pinnedItem.Citation.CitationUniqueText = pin.PinCitation;
                pinnedItem.Citation.CitationDisplayText = pin.PinCitationCaption;                
                
               
               pinnedItem.Citation.CitationPublicUrl = pin.EmbedURL;
                // A shep URL is kept only when the stored string is non-empty. new Uri throws on a
                // relative or malformed string, which ends the conversion.
                if (!string.IsNullOrEmpty(pin.PinShepSignalUrl))
                {
                    pinnedItem.Citation.CitaionShepUrl = new Uri(pin.PinShepSignalUrl);
                }
                else
                {
                    pinnedItem.Citation.CitaionShepUrl = null;
                }
                pinnedItem.UserId = pin.PinUser;
                pinnedItem.PinId = pin.PinID;
                pinnedItem.NotesPreview = pin.PinNotePreview;
                // The citation counts as present when the pin's title differs from its citation
                // text, ignoring surrounding spaces. For example, a title Case Name with citation
                // 1 A.2d 2 sets the flag, while a title and citation both 1 A.2d 2 leave it at the
                // object's default.
                if (pin.Title.Trim() != pin.PinCitation.Trim())
                {
                    pinnedItem.Citation.IsCitationPresent = true;
                }
                pinList.Add(pinnedItem);
            }

            // When requested, every citation goes to GetDifferentialCitations in one call. The
            // collection holds the same citation objects as the pins, so whatever that call sets
            // on them shows on the returned pins.
            if (checkShepSignalChange)
            {
                try
                {
                    var cit = pinList.Where(pin => pin.Citation != null).Select(pin => pin.Citation);
                    Collection<Common.ZalsatiaCitation> Cits = new Collection<Common.ZalsatiaCitation>(cit.ToList());
                    ServiceClient.Current.GetDifferentialCitations(Cits);
                }
                catch (TelbenoServiceException excep)
                {
                    // A service failure is only logged, and the pins are returned with their
                    // stored signals. Any other exception leaves the method.
                    AddInTrace.WriteException(excep);
                }
                
            }
            return pinList;
        }

        /// <summary>
        /// Extracts the User info from the passed ZalsatiaPinnedItem
        /// </summary>
        /// <param name="item">Input item</param>
        /// <returns>Remote serivce ZalsatiaUser object</returns>
        private static ZalsatiaUser ExtractUserInformation(Common.PinnedItem item)
        {
            // The service user record uses the user id as both its id and its name.
            return new ZalsatiaUser { UserID = item.UserId, UserName = item.UserId };
        }

        /// <summary>
        /// Extracts the Document info from the passed ZalsatiaPinnedItem
        /// </summary>
        /// <param name="item">Input item</param>
        /// <returns>Remote serivce ZalsatiaDocument object</returns>
        private static ZalsatiaDocument ExtractDocumentInformation(Common.PinnedItem item)
        {
            // Every pin's document is described as a local document that is not shared, and its
            // touch time is the moment of the call.
            ZalsatiaDocument zalsatiaDocument = new ZalsatiaDocument
            {
                ComputerName = "Local", 
                DocumentID=item.DocumentId.ToString(),
                IsShared=false,
                Location="Local",
            };
            
            // A null DocumentName is sent as a single space, while an empty name is passed through
            // as it is.
            if (item.DocumentName != null)
            {
                zalsatiaDocument.Title = item.DocumentName;
            }
            else
            {
                zalsatiaDocument.Title = " ";
            }

            zalsatiaDocument.DocumentType = item.DocumentType;
            zalsatiaDocument.TouchPoint = DateTime.Now;
            return zalsatiaDocument;
        }

        /// <summary>
        /// Extracts the Pinned Item info from the passed ZalsatiaPinnedItem
        /// </summary>
        /// <param name="item">Input item</param>
        /// <returns>Remote serivce ZalsatiaPinnedItem object</returns>
        private static ZalsatiaPinnedItem ExtractPinInformation(Common.PinnedItem item)
        {
            // Converts a pin for sending. A null or empty description becomes an empty string, and
            // the trail and event fields are always sent empty.
            ZalsatiaPinnedItem zalsatiaPinnedItem = new ZalsatiaPinnedItem();

            if (string.IsNullOrEmpty(item.Description))
            {
                zalsatiaPinnedItem.Description = string.Empty;
            }
            else
            {
                zalsatiaPinnedItem.Description = item.Description;
            }

            zalsatiaPinnedItem.PinDocument = item.DocumentId.ToString();
            zalsatiaPinnedItem.Operation = item.Operation;
            zalsatiaPinnedItem.PinDateTime = item.PinDateTime;
            // A pin without an id gets a new GUID string. It is set only on the returned object,
            // so item.PinId stays as it was.
            if (string.IsNullOrEmpty(item.PinId))
            {
                zalsatiaPinnedItem.PinID = Guid.NewGuid().ToString();
            }
            else
            {
                zalsatiaPinnedItem.PinID = item.PinId;
            }
            
            zalsatiaPinnedItem.RawText = item.RawText;
            zalsatiaPinnedItem.SearchText = item.SearchText;
            zalsatiaPinnedItem.Title = item.Title;
            zalsatiaPinnedItem.URL = item.Url;
            zalsatiaPinnedItem.PinUser = item.UserId;
            zalsatiaPinnedItem.PinTrail = string.Empty;
            zalsatiaPinnedItem.PinEvent = string.Empty;
            // With no citation, the citation text, caption, URL and shep URL are sent empty and
            // the signal is sent as 0.
            if (item.Citation == null)
            {
                zalsatiaPinnedItem.PinCitation = string.Empty;
                zalsatiaPinnedItem.PinCitationCaption = string.Empty;
                zalsatiaPinnedItem.PinCitationUrl = string.Empty;
                zalsatiaPinnedItem.PinSignal = "0";
                zalsatiaPinnedItem.PinShepSignalUrl = string.Empty;
            }
            else
            {                
                // The signal is sent as the enum member name, which ConvertToPinList parses back.
                // When a citation is present, CitationPermaUrl must be set, because its
                // AbsoluteUri is read without a check.
                zalsatiaPinnedItem.PinSignal = item.Citation.Signal.ToString();
                zalsatiaPinnedItem.PinCitationCaption = string.IsNullOrEmpty(item.Citation.CitationDisplayText) ? string.Empty : item.Citation.CitationDisplayText.Trim();
                zalsatiaPinnedItem.PinCitation = string.IsNullOrEmpty(item.Citation.CitationUniqueText) ? string.Empty : item.Citation.CitationUniqueText.Trim();
                zalsatiaPinnedItem.PinCitationUrl = item.Citation.CitationPermaUrl.AbsoluteUri;
                zalsatiaPinnedItem.DeliveryURL = item.Citation.CitationDeliveryUrl;
                zalsatiaPinnedItem.EmbedURL = item.Citation.CitationPublicUrl;


                if (item.Citation.CitaionShepUrl != null)
                {
                    zalsatiaPinnedItem.PinShepSignalUrl =  item.Citation.CitaionShepUrl.AbsoluteUri;
                }
                else
                {
                    zalsatiaPinnedItem.PinShepSignalUrl = string.Empty;
                }
            }
            return zalsatiaPinnedItem;
        }

        /// <summary>
        /// Converts the Events into a Zalsatia Event object
        /// </summary>
        /// <returns>List of Zalsatia Events.</returns>
        private static List<ZalsatiaEvent> ConvertToEventList(Collection<Common.ZalsatiaEvent> EventMap, string userId)
        {
            // Maps each Common event, in order, to a service event for the given user, choosing
            // fields by action type. Later steps overwrite earlier ones, so the order of the
            // blocks below matters.
            List<ZalsatiaEvent> links = new List<ZalsatiaEvent>();
            ZalsatiaEvent zalsatiaEvent;

            foreach (Common.ZalsatiaEvent eventDetails in EventMap)
            {
                zalsatiaEvent = new ZalsatiaEvent();

                zalsatiaEvent.EventAction = eventDetails.Arguments.ActionPerformed.ToString();
                zalsatiaEvent.EventActionParameter = eventDetails.Arguments.ActionParameter;
                zalsatiaEvent.EventActionParameterType = eventDetails.Arguments.ActionType.ToString();

                // Citation events need a non-null Citation with a non-null CitationPermaUrl, since
                // both are dereferenced here before any check.
                if (eventDetails.Arguments.ActionType == Common.ZalsatiaActionParameterType.citation)
                {
                    if (! string.IsNullOrEmpty(eventDetails.Arguments.Citation.CitationPermaUrl.ToString()))
                    {
                        zalsatiaEvent.EventCitationUrl = eventDetails.Arguments.Citation.CitationPermaUrl.AbsoluteUri;
                    }
                    
                    zalsatiaEvent.EventCitation = eventDetails.Arguments.Citation.CitationUniqueText;

                    // The caption falls back to the unique citation text when there is no display
                    // text.
                    if (string.IsNullOrEmpty(eventDetails.Arguments.Citation.CitationDisplayText))
                    {
                        zalsatiaEvent.EventCitationCaption = eventDetails.Arguments.Citation.CitationUniqueText;
                    }
                    else
                    {
                        zalsatiaEvent.EventCitationCaption = eventDetails.Arguments.Citation.CitationDisplayText;
                    }
                }
                else if (eventDetails.Arguments.ActionType == Common.ZalsatiaActionParameterType.hyperLink)
                {
                    // Links replace the action parameter set above with the URL, using AbsoluteUri
                    // only when the Uri is absolute because that property throws for a relative
                    // one. The original action parameter moves into EventText, and WriteEventsXml
                    // reads the two back in that arrangement.
                    if (eventDetails.Arguments.Url.IsAbsoluteUri)
                    {
                        zalsatiaEvent.EventActionParameter = eventDetails.Arguments.Url.AbsoluteUri;
                    }
                    else
                    {
                        zalsatiaEvent.EventActionParameter = eventDetails.Arguments.Url.ToString();
                    }
                    zalsatiaEvent.EventText = eventDetails.Arguments.ActionParameter;
                }
                // The shep URL applies to any event that carries a citation, not only citation
                // events. A relative Uri is stored through ToString, because AbsoluteUri would
                // throw for it.
                if (eventDetails.Arguments.Citation != null)
                {
                    if (eventDetails.Arguments.Citation.CitaionShepUrl != null)
                    {
                        if (eventDetails.Arguments.Citation.CitaionShepUrl.IsAbsoluteUri)
                        {
                            zalsatiaEvent.EventShepSignalUrl = eventDetails.Arguments.Citation.CitaionShepUrl.AbsoluteUri;
                        }
                        else
                        {
                            zalsatiaEvent.EventShepSignalUrl = eventDetails.Arguments.Citation.CitaionShepUrl.ToString();
                        }
                    }
                    else
                    {
                        zalsatiaEvent.EventShepSignalUrl = string.Empty;
                    }
                }
                // EventCurrentSignal and EventSignal both start as the argument's signal name.
                // When there is no citation, only EventSignal is reset to 0 below.
                zalsatiaEvent.EventCurrentSignal = eventDetails.Arguments.Signal.ToString();
                zalsatiaEvent.EventDateTime = eventDetails.Arguments.EventDateTime;
                zalsatiaEvent.EventDocument = eventDetails.Arguments.DocumentId.ToString();
                zalsatiaEvent.EventID = eventDetails.EventId.ToString();
                zalsatiaEvent.EventNote = eventDetails.Arguments.PinNotes;
                zalsatiaEvent.EventPin = eventDetails.Arguments.PinId.ToString();
                zalsatiaEvent.EventSignal = eventDetails.Arguments.Signal.ToString();
                zalsatiaEvent.EventTag = eventDetails.Arguments.EventTag.ToString();
                zalsatiaEvent.EventUser = userId;
                zalsatiaEvent.ParentEventID = eventDetails.ParentEventId.ToString();
                
                //Event Text is only available for Init event.
                if (eventDetails.Arguments.ActionPerformed == Common.ZalsatiaAction.Init)
                {
                    zalsatiaEvent.EventText = eventDetails.Arguments.EventText;
                }
                
                // This runs last, so an event without a citation leaves with empty citation fields
                // and signal 0, whatever the branches above set.
                if (eventDetails.Arguments.Citation ==null)
                {
                    zalsatiaEvent.EventCitation = string.Empty;
                    zalsatiaEvent.EventCitationUrl = string.Empty;
                    zalsatiaEvent.EventCitationCaption = string.Empty;
                    zalsatiaEvent.EventSignal = "0";
                    zalsatiaEvent.EventShepSignalUrl = string.Empty;
                }
                links.Add(zalsatiaEvent);
            }
            return links;
        }

        /// <summary>
        /// Extracts the Event info from the passed ZalsatiaEventArguments
        /// </summary>
        /// <param name="arguments">Input arguments</param>
        /// <returns>Remote serivce ZalsatiaEvent object</returns>
        private static ZalsatiaEvent ExtractEventParameter(Guid eventId, Common.ZalsatiaEventArguments arguments)
        {
            // Builds the service event for UpdateEvent from one argument set. Fields are copied
            // without branching on action type, so link and Init events keep ActionParameter and
            // EventText as given. IsDeleted is copied here, unlike in ConvertToEventList.
            ZalsatiaEvent zalsatiaEvent = new ZalsatiaEvent();

            zalsatiaEvent.EventActionParameter = arguments.ActionParameter;
            zalsatiaEvent.EventActionParameterType = arguments.ActionType.ToString();
            // Here EventCitation takes the display text, unlike ConvertToEventList, which stores
            // the unique text. An event with no citation sends both as empty, as ConvertToEventList
            // does; a citation's CitationPermaUrl is dereferenced without a check.
            zalsatiaEvent.EventCitation = arguments.Citation == null ? string.Empty : arguments.Citation.CitationDisplayText;
            zalsatiaEvent.EventCitationUrl = arguments.Citation == null ? string.Empty : arguments.Citation.CitationPermaUrl.AbsoluteUri;
            zalsatiaEvent.EventCurrentSignal = arguments.Signal.ToString();
            zalsatiaEvent.EventDateTime = arguments.EventDateTime;
            zalsatiaEvent.EventDocument = arguments.DocumentId.ToString();
            zalsatiaEvent.EventID=eventId.ToString();
            zalsatiaEvent.EventNote = arguments.PinNotes;
            zalsatiaEvent.EventPin = arguments.PinId.ToString();
            zalsatiaEvent.EventSignal = arguments.Signal.ToString();
            zalsatiaEvent.EventTag = arguments.EventTag.ToString();
            zalsatiaEvent.EventText = arguments.EventText;
            zalsatiaEvent.EventUser = arguments.UserId;
            zalsatiaEvent.IsDeleted = arguments.IsDeleted;
            zalsatiaEvent.ParentEventID = arguments.ParentEventId.ToString();

            return zalsatiaEvent;
        }
        #endregion

        #region IUserStorageAreaProvider Members

        #region Pin Related Methods
        /// <summary>
        /// Gets the total number of pins in the pin pad.
        /// </summary>
        /// <param name="docID">Identifier of the document whose pins are to be retreived.</param>
        /// <param name="userId">User whose pins are to be retreived.</param>
        /// <returns>Number of pinned items.</returns>
        public int GetPinCount(Guid docId, string userId)
        {
            // Returns 0 without a call while disconnected or when the current user is None, -1
            // when the endpoint cannot be reached, and otherwise the service count. GetPinnedItems
            // treats 0 and -1 alike as having no pins.
            int count = 0;

            if (!m_isConnected)
                return 0;

            // An empty userId means the current user. The None comparison ignores case, so any
            // casing of None returns 0.
            if (string.IsNullOrEmpty(userId))
            {
                userId = Preferences.Current.CurrentTelbenoUserId;
                if (userId.Equals("None", StringComparison.CurrentCultureIgnoreCase))
                    return 0;
            }

            // The delegate receives the client built by GetNewUSSClient. count is captured by the
            // delegate, so after Use it holds the call's result or the failure value.
            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    // The count is requested with the user id as given, not lower-cased as in
                    // GetPinnedItems' page requests.
                    count = proxy.GetPinCountForAZalsatiaDocument(m_IsLocal, userId, docId.ToString());
                }
                catch (EndpointNotFoundException e)
                {
                    AddInTrace.WriteException(e);

                    m_isConnected = false;
                    count = -1;
                }
                catch (Exception e)
                {
                    AddInTrace.WriteException(e);
                    // Any failure other than an unreachable endpoint is logged and then raised as
                    // TelbenoServiceException carrying the original exception.
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }
            },GetNewUSSClient());

            m_isConnected = true;
            return count;

            
        }




        /// <summary>
        /// Gets the list of pinned items.
        /// </summary>
        /// <param name="docID">Identifier of the document whose pins are to be retreived.</param>
        /// <param name="userId">User whose pins are to be retreived.</param>
        /// <returns>List of pinned items.</returns>
        public Collection<Common.PinnedItem> GetPinnedItems(Guid docId, string userId, bool shepSignalChangeRequired=false)
        {
            // Counts the pins first and then pages through them. Every path that returns goes
            // through ConvertToPinList, so an empty result is an empty collection rather than
            // null.
            List<ZalsatiaPinnedItem> pins = new List<ZalsatiaPinnedItem>();
            int count = 0;
            int pageNum = 0;
            if (string.IsNullOrEmpty(userId))
            {
                userId = Preferences.Current.CurrentTelbenoUserId;
                if (userId.Equals("None", StringComparison.CurrentCultureIgnoreCase))
                    return ConvertToPinList(pins, shepSignalChangeRequired);
            }

            // The total decides when paging stops. A count of 0, or the -1 failure value, returns
            // an empty list without fetching any pages.
            int totalCount = GetPinCount(docId, userId);
            if (totalCount <= 0)
                return ConvertToPinList(pins, shepSignalChangeRequired);

            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    // Reads pages of 15 until the number collected equals the count from
                    // GetPinCount, or a page comes back empty. pageNum is pre-incremented, so the
                    // first request is page 1. For example, 32 pins take pages 1, 2 and 3
                    // (15 + 15 + 2).
                    while (pins.Count != totalCount)
                    {
                        List<ZalsatiaPinnedItem> items = proxy.GetAllPinnedItemsForAZalsatiaDocument(m_IsLocal, userId.ToLower(CultureInfo.CurrentCulture), docId.ToString(), 15, ++pageNum, ref count, string.Empty);

                        if (items.Count == 0)
                            break;
                        pins.InsertRange(pins.Count, items);
                    }
                    m_isConnected = true;
                }
                catch (EndpointNotFoundException e)
                {
                    AddInTrace.WriteException(e);
                    // An unreachable endpoint during paging keeps the pins already read, and only
                    // those are converted and returned.
                    m_isConnected = false;
                }
                catch (Exception e)
                {
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }
            }, GetNewUSSClient());
            // Differential signals are requested inside ConvertToPinList only when
            // shepSignalChangeRequired is true.
            return ConvertToPinList(pins, shepSignalChangeRequired);
        }


        /// <summary>
        /// Gets the list of pinned items.
        /// </summary>
        /// <param name="docID">Identifier of the document whose pins are to be retreived.</param>
        /// <param name="userId">User whose pins are to be retreived.</param>
        /// <returns>List of pinned items.</returns>
        public Collection<Common.PinnedItem> GetPinnedItems(Guid docId, string userId, Collection<Common.PinnedItem> existingPins, bool shepSignalChangeRequired=false)
        {
            // Fetches the same way as the other overload, then merges in change marks from pins
            // the caller already holds.
            List<ZalsatiaPinnedItem> pins = new List<ZalsatiaPinnedItem>();
            int count = 0;
            int pageNum = 0;
            if (string.IsNullOrEmpty(userId))
            {
                userId = Preferences.Current.CurrentTelbenoUserId;
                if (userId.Equals("None", StringComparison.CurrentCultureIgnoreCase))
                    return ConvertToPinList(pins, shepSignalChangeRequired);
            }

            int totalCount = GetPinCount(docId, userId);
            if (totalCount <= 0)
                return ConvertToPinList(pins, shepSignalChangeRequired);

            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    // Same paging rule as the other overload: pages of 15, starting at page 1,
                    // until the total from GetPinCount is reached or a page comes back empty.
                    while (pins.Count != totalCount)
                    {
                        List<ZalsatiaPinnedItem> items = proxy.GetAllPinnedItemsForAZalsatiaDocument(m_IsLocal, userId.ToLower(CultureInfo.CurrentCulture), docId.ToString(), 15, ++pageNum, ref count, string.Empty);

                        if (items.Count == 0)
                            break;
                        pins.InsertRange(pins.Count, items);
                    }
                    m_isConnected = true;
                }
                catch (EndpointNotFoundException e)
                {
                    AddInTrace.WriteException(e);
                    m_isConnected = false;
                }
                catch (Exception e)
                {
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }
                
            }, GetNewUSSClient());

            var result = ConvertToPinList(pins, shepSignalChangeRequired);

            // Change marks are carried over only when no fresh differential check ran, so the
            // marks from a fresh check are not replaced by older ones. existingPins is read only
            // on this path.
            if (!shepSignalChangeRequired)
            {
                RetainExistingShepSignalChange(existingPins, result);
            }
            return result;
        }

        /// <summary>
        /// Deletes the group of events in batches of 20.
        /// </summary>
        /// <param name="eventsCollection">The events collection.</param>
        /// <returns>true if deleted, else false.</returns>
        public bool DeleteEventsInBatch(Collection<string> eventsCollection)
        {
            // Sends the ids to the service in slices of 20 as the current user. It returns false
            // only for a null or empty collection, and otherwise returns true or throws.
            string userId = Preferences.Current.CurrentTelbenoUserId;
            int currentCount = 0;
            int lastCount = 0;
            bool returnValue = true;

            if(eventsCollection == null || eventsCollection.Count ==0)
            {
                return false;
            }
            var eventsList = eventsCollection.ToList();

            // Every slice goes through the same client. A failure in any slice ends the whole
            // operation, and all failures arrive at the single catch below.
            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    do
                    {
                        // For 45 ids the slices are [0,20), [20,40) and [40,45). The end index is
                        // clamped to the list size, so the last slice may be shorter than 20.
                        lastCount = currentCount + 20;
                        if (lastCount > eventsList.Count)
                        {
                            lastCount = eventsList.Count;
                        }

                        // delete these.
                        if (proxy.DeleteEvents(m_IsLocal, userId, eventsList.GetRange(currentCount, lastCount - currentCount)) != 0)
                            throw new TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.");
                        // A nonzero result from the service stops the loop with an exception, and
                        // slices already sent are neither resent nor undone here.
                        currentCount = currentCount + 20;
                    } while (currentCount < eventsList.Count);
                }
                catch (Exception e)
                {
                    AddInTrace.WriteException(e);
                    // Every failure, including an unreachable endpoint, surfaces as
                    // TelbenoServiceException here rather than as a false result.
                    throw new TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }
            },GetNewUSSClient());
            
            // When no exception was thrown this is still its initial true.
            return returnValue;
        }
      
        /// <summary>
        /// Pin the specified item.
        /// </summary>
        /// <param name="item">Item to be pinned</param>
                /// <returns>Indiates status of pinning</returns>
        public bool PinItem(Common.PinnedItem item)
        {
            // Returns false for a null item and false when the endpoint cannot be reached. Any
            // other service result counts as success, since only -1 marks failure.
            int returnVal = 0;
            if (item == null)
            {
                return false;
            }
            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    // The item's UserId is replaced with the current user before conversion, so
                    // the caller's object changes too.
                    item.UserId = Preferences.Current.CurrentTelbenoUserId;
                    ZalsatiaUser user = ExtractUserInformation(item);
                    ZalsatiaDocument doc = ExtractDocumentInformation(item);
                    ZalsatiaPinnedItem pinnedItem = ExtractPinInformation(item);
                    returnVal = proxy.PinItemForUserDocument(m_IsLocal, user.UserID, pinnedItem, user, doc);
                    // Subscribers run inside the try block, so an exception from a handler becomes
                    // TelbenoServiceException like a service error, even though the pin had
                    // already been sent.
                    if (m_itemPinned != null)
                    {
                        m_itemPinned(this, new Common.PinAddedEventArgs { Pin = item });
                    }

                    //Instrumentation
                    Instrumentation.Current.InstrumentLog(InstrumentationHelper.PrepareInstrumentationData(Common.InstrumentationFunctionality.PinItem_Success.ToString(), string.Empty, item.AppType.ToString(), string.Empty,true));
                }
                catch (EndpointNotFoundException e)
                {
                    AddInTrace.WriteException(e);
                    // The failure is reported to the user with a blocking message box before the
                    // method returns false.
                    MessageBox.Show("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", "Unable to Save Changes ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    m_isConnected = false;
                    returnVal = -1;
                }
                catch (Exception e)
                {
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }
            },GetNewUSSClient());

            m_isConnected = true;
            return returnVal != -1;


        }

        /// <summary>
        /// Unpins all pinned items for the specified document ID
        /// </summary>
        /// <param name="docId">ID of the document whose pins need to be removed</param>
        /// <returns>true if all items unpinned successfully, else false</returns>
        public bool UnpinAll(Guid docId, string userId)
        {
            // Removes every pin of the document for the given user, or for the current user when
            // userId is empty. Returns true unless the endpoint is unreachable.
            int returnValue = 0;


            if (string.IsNullOrEmpty(userId))
            {
                userId = Preferences.Current.CurrentTelbenoUserId;
            }

            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    returnValue = proxy.UnpinAllForAZalsatiaDocument(m_IsLocal, userId, docId.ToString().Trim());
                }
                catch (EndpointNotFoundException e)
                {
                    AddInTrace.WriteException(e);
                    MessageBox.Show("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", "Unable to Save Changes ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    m_isConnected = false;
                    returnValue = -1;
                }
                catch (Exception e)
                {
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }
            },GetNewUSSClient());
            m_isConnected = true;
            return returnValue != -1;
        }

        /// <summary>
        /// Unpin the specified item
        /// </summary>
        /// <param name="item">Item to be unpinned</param>
        /// <returns>Indiates status of unpinning</returns>
        public bool UnpinItem(Common.PinnedItem item)
        {
            // Starts at -1, the failure value, and is replaced by the service result. The whole
            // pin is converted and sent, after UserId has been set to the current user.
            int returnValue=-1;
            if (item == null)
            {
                return false;
            }

            // The caller's item is changed here, before the call, so its UserId is the current
            // user even if the call then fails.
            item.UserId = Preferences.Current.CurrentTelbenoUserId;
            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    returnValue = proxy.UnpinItemForAZalsatiaDocument(m_IsLocal, item.UserId, ExtractPinInformation(item));
                    //Instrumentation
                    Instrumentation.Current.InstrumentLog(InstrumentationHelper.PrepareInstrumentationData(Common.InstrumentationFunctionality.UnPinItem_Success.ToString(), string.Empty, item.AppType.ToString(), string.Empty,true));
                }
                catch (EndpointNotFoundException e)
                {
                    AddInTrace.WriteException(e);
                    MessageBox.Show("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", "Unable to Save Changes ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    m_isConnected = false;
                    returnValue = -1;
                }
                catch (Exception e)
                {
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }
            },GetNewUSSClient());

            m_isConnected = true;
            return returnValue != -1;
        }
        #endregion

        #region Notes Related Methods
        /// <summary>
        /// Adds a note to a pinned item
        /// </summary>
        /// <param name="pinId">Pin Id to which the note has to be added</param>
        /// <param name="note">Note string</param>
        /// <returns>true if added successfully, else false</returns>
        public bool AddUpdateNote(Guid pinId, string note, Common.OfficeAppType appType)
        {
            // The note uses the pin id as both NoteID and PinID, and its timestamp is taken when
            // the method is called, not when the service responds.
            string userId=Preferences.Current.CurrentTelbenoUserId;
            ZalsatiaNote notePinnedItem = new ZalsatiaNote();
            notePinnedItem.NoteBody = note;
            notePinnedItem.PinID = pinId.ToString();
            notePinnedItem.UserID = userId;
            notePinnedItem.NoteID = pinId.ToString();
            notePinnedItem.NoteDateTime=DateTime.Now;
            int returnValue=0;
            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    // Empty or whitespace-only text deletes the pin's note instead of saving it,
                    // and instrumentation records a delete rather than an add.
                    if (!string.IsNullOrWhiteSpace(note))
                    {
                        returnValue = proxy.AddZalsatiaNoteForPinnedItem(m_IsLocal, userId, notePinnedItem);
                        Instrumentation.Current.InstrumentLog(InstrumentationHelper.PrepareInstrumentationData(Common.InstrumentationFunctionality.AddNote_Success.ToString(), string.Empty, appType.ToString(), string.Empty, true));
                    }
                    else
                    {
                        returnValue = proxy.DeleteZalsatiaNoteForPinnedItem(m_IsLocal, userId, notePinnedItem.PinID);
                        Instrumentation.Current.InstrumentLog(InstrumentationHelper.PrepareInstrumentationData(Common.InstrumentationFunctionality.DeleteNote.ToString(), string.Empty, appType.ToString(), string.Empty, true));
                    }
                }
                catch (EndpointNotFoundException e)
                {
                    AddInTrace.WriteException(e);
                    MessageBox.Show("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", "Unable to Save Changes ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    m_isConnected = false;
                    returnValue = -1;
                }
                catch (Exception e)
                {
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }
            },GetNewUSSClient());
            m_isConnected = true;
            
            // True unless the endpoint was unreachable; the service result is otherwise not
            // inspected.
            return returnValue != -1;
        }

        /// <summary>
        /// Retrieves the note of a pinned item
        /// </summary>
        /// <param name="pinId">Identifier of the pinned item</param>
        /// <returns>String contnaing the note</returns>
        public string GetNote(Guid pinId)
        {
            // Returns the note body, an empty string when the service returns no note, and an
            // empty string after an unreachable endpoint.
            string userId = Preferences.Current.CurrentTelbenoUserId;
            string noteText = string.Empty;
            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    ZalsatiaNote note = proxy.GetZalsatiaNoteForPinnedItem(m_IsLocal, userId, pinId.ToString());
                    if (note != null)
                    {
                        noteText = note.NoteBody;
                    }
                    else
                    {
                        noteText = string.Empty;
                    }
                    
                }
                catch (EndpointNotFoundException e)
                {
                    AddInTrace.WriteException(e);
                    MessageBox.Show("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", "Unable to Save Changes ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    m_isConnected = false;
                    noteText = string.Empty;
                }
                catch (Exception e)
                {
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }
            },GetNewUSSClient());
            m_isConnected = true;
            return noteText;
        }
        #endregion

        #region Events Related Methods
        /// <summary>
        /// Adds a new document or updates an existing document if it exists
        /// </summary>
        /// <param name="documentId">Identifier of the document</param>
        /// <param name="documentName">Name of the document</param>
        /// <param name="documentType">Type of the document</param>
        /// <returns>Status of add operation</returns>
        public int AddUpdateDocument(Guid documentId, string documentName, Common.OfficeAppType documentType)
        {
            // Registers or touches the document for the current user. -1 is the failure value;
            // otherwise the service result is returned unchanged.
            int returnValue = -1;
            string userId = Preferences.Current.CurrentTelbenoUserId;
            ZalsatiaDocument doc = new ZalsatiaDocument();
            doc.ComputerName = "Local";
            doc.DocumentID = documentId.ToString();
            doc.IsShared = false;
            doc.Location = "Local";
            doc.Title = documentName;

            // Word documents are typed document, and every other app type is typed email.
            if (documentType == Common.OfficeAppType.Word)
            {
                doc.DocumentType = "document";
            }
            else
            {
                doc.DocumentType = "email";
            }

            doc.TouchPoint = DateTime.Now;
            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    // The current user is sent with the document, again using the id as both id
                    // and name.
                    returnValue = proxy.TouchZalsatiaDocumentOrEmail(m_IsLocal, userId, documentId.ToString(), new ZalsatiaUser() { UserID = userId, UserName = userId }, doc);
                }
                catch (EndpointNotFoundException e)
                {
                    AddInTrace.WriteException(e);
                    MessageBox.Show("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", "Unable to Save Changes ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    m_isConnected = false;
                    returnValue = -1;
                }
                catch (Exception e)
                {
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }
            },GetNewUSSClient());
            m_isConnected = true;
            return returnValue;
        }

        /// <summary>
        /// Adds a new user or updates an existing user if it exists
        /// </summary>
        /// <param name="userId">Identifier of the user</param>
        /// <returns>Status of add operation</returns>
        public int AddUpdateUser(string userId)
        {
            // Registers the given user, using the id as the name too, and returns the service
            // result.
            int returnValue = -1;
            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    returnValue = proxy.AddZalsatiaUser(m_IsLocal, userId, new ZalsatiaUser() { UserID = userId, UserName = userId });
                }
                catch (EndpointNotFoundException e)
                {
                    AddInTrace.WriteException(e);
                    MessageBox.Show("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", "Unable to Save Changes ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    m_isConnected = false;
                    returnValue = 1;
                }
                catch (Exception e)
                {
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }
            },GetNewUSSClient());
            m_isConnected = true;
            return returnValue;
        }

        /// <summary>
        /// Adds the events.
        /// </summary>
        /// <param name="eventMap">The event map.</param>
        /// <param name="documentId">The document id.</param>
        /// <returns>Status of the operation</returns>
        public bool InsertEventsAsync(Collection<Common.ZalsatiaEvent> eventMap, Guid documentId)
        {
            #region GetPinnedItemsUsingProxy
            // Does nothing while disconnected and then returns false. The return value only tells
            // whether the insert was started, since the service result arrives later in the
            // callback, where it is only traced.
            if (m_isConnected)
            {
                string userId = Preferences.Current.CurrentTelbenoUserId;
                // This method owns the client and closes or aborts it in the callback, because the
                // call completes after the method has returned.
                UserStorageServiceClient service = GetNewUSSClient();
                // Events are converted before the try block, so a conversion error reaches the
                // caller directly, not through the catch blocks below.
                List<ZalsatiaEvent> eventslist = ConvertToEventList(eventMap, userId);
                // Attempt asynchronus call here.
                try
                {
                    service.BeginInsertEvents(m_IsLocal, userId, documentId.ToString(), eventslist, delegate(IAsyncResult asyncCallback)
                    {
                        // isClosed becomes true just before Close, so the finally block aborts the
                        // client only when ending the call failed before Close was reached.
                        bool isClosed = false;
                        try
                        {
                            int asyncret = service.EndInsertEvents(asyncCallback);
                            AddInTrace.WriteLine("Insert Event return" + asyncret);
                            isClosed = true;
                            service.Close();
                        }
                        catch (Exception e)
                        {
                            AddInTrace.WriteException(e);
                        }
                        finally
                        {
                            if (!isClosed)
                            {
                                service.Abort();
                            }
                        }
                    }, null);
                }
                catch (EndpointNotFoundException e)
                {
                    // A failure while starting the call aborts the client. For an unreachable
                    // endpoint the method returns the current flag, which was true on entry to
                    // this branch.
                    AddInTrace.WriteException(e);
                    service.Abort();
                    return m_isConnected;
                }
                catch (Exception e)
                {
                    AddInTrace.WriteException(e);
                    service.Abort();
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException(e);
                }
            }
            #endregion
            return m_isConnected;
        }

        /// <summary>
        /// Delete an event based on the event id passed
        /// </summary>
        /// <param name="eventId">The event id</param>
        /// <returns>Returns the value of the op</returns>
        public int DeleteEvent(Guid eventId)
        {
            // Deletes one event for the current user. -1 marks failure, which is shown to the user
            // when the endpoint is unreachable.
            string userId=Preferences.Current.CurrentTelbenoUserId;
            int returnValue = -1;
            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    returnValue = proxy.DeleteEvent(m_IsLocal, userId, eventId.ToString());
                }
                catch (EndpointNotFoundException e)
                {
                    AddInTrace.WriteException(e);
                    MessageBox.Show("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", "Unable to Save Changes ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    
                    returnValue = -1;
                }
                catch (Exception e)
                {
                    AddInTrace.WriteException(e);
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }
            },GetNewUSSClient());
            m_isConnected = true;
            return returnValue;
        }

        /// <summary>
        /// Delete all the events belonging to a particular document Id 
        /// </summary>
        /// <param name="documentId">The document Id</param>
        /// <returns>Returns the result of the operation</returns>
        public int DeleteEvents(Guid documentId)
        {
            // Deletes every event of the document for the current user and returns the service
            // result, or -1 when the endpoint is unreachable.
            string userId = Preferences.Current.CurrentTelbenoUserId;
            int returnValue = -1;
            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    returnValue=proxy.DeleteAllEventsForDocument(m_IsLocal, userId, documentId.ToString());
                }
                catch (EndpointNotFoundException e)
                {
                    AddInTrace.WriteException(e);
                    MessageBox.Show("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", "Unable to Save Changes ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    
                    returnValue = -1;
                }
                catch (Exception e)
                {
                    AddInTrace.WriteException(e);
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }
            },GetNewUSSClient());

            m_isConnected = true;
            return returnValue;
        }

        /// <summary>
        /// Update an event with the given event Id
        /// </summary>
        /// <param name="eventId">Event Id</param>
        /// <param name="arguments">Arguments for the event</param>
        public int UpdateEvent(Guid eventId, Common.ZalsatiaEventArguments arguments)
        {
            // The service event is built before the client call, so an error while building it,
            // such as a citation without CitationPermaUrl, leaves this method without being
            // wrapped.
            string userId = Preferences.Current.CurrentTelbenoUserId;
            int returnValue = -1;           
            
            ZalsatiaEvent zalsatiaEvent = ExtractEventParameter(eventId, arguments);

            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    returnValue = proxy.UpdateEvent(m_IsLocal, userId, zalsatiaEvent);
                    
                }
                catch (EndpointNotFoundException e)
                {
                    AddInTrace.WriteException(e);
                    MessageBox.Show("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", "Unable to Save Changes ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    
                    returnValue = -1;
                }
                catch (Exception e)
                {
                    AddInTrace.WriteException(e);
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }
            },GetNewUSSClient());
            m_isConnected = true;
            return returnValue;
        }
        
        /// <summary>
        /// Gets the events xml
        /// </summary>
        /// <param name="documentId">The browser Id</param>
        /// <param name="docId">Document Id</param>
        /// <returns>The events in xml format</returns>
        public string GetEventXml(Guid documentId, Guid docId)
        {
            // Reads every event of docId for the current user page by page, then renders them with
            // WriteEventsXml, which also runs the citation signal check.
            string userId = Preferences.Current.CurrentTelbenoUserId;
            string eventXML = string.Empty;
            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    int totalCount = 0;
                    int pageNumber = 0;
                    List<ZalsatiaEvent> events = new List<ZalsatiaEvent>();
                    do
                    {
                        // Pages of 20 starting at page 1, until the count is reached or a page
                        // comes back empty. The do-while guarantees one request, which sets
                        // totalCount. For example, 45 events take pages 1 to 3.
                        List<ZalsatiaEvent> pageEvents = proxy.GetEvents(m_IsLocal, userId, docId.ToString(), 20, ++pageNumber, ref totalCount, string.Empty);
                        if (pageEvents.Count == 0)
                            break;
                        events.InsertRange(events.Count, pageEvents);
                    }
                    while (events.Count != totalCount);

                    // XML is produced only after every page has been read, so a failure during
                    // paging returns no partial XML.
                    eventXML = WriteEventsXml(events);
                }
                catch (EndpointNotFoundException e)
                {
                    AddInTrace.WriteException(e);
                    MessageBox.Show("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", "Unable to Save Changes ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    eventXML = string.Empty;
                }
                catch (Exception e)
                {
                    eventXML = string.Empty;
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }

            },GetNewUSSClient());
            m_isConnected = true;
            return eventXML;

        }

        /// <summary>
        /// Gets the active event Xml
        /// </summary>
        /// <param name="documentId">The browser Id</param>
        /// <returns>The events in xml format</returns>
        public string GetActiveEventXml(Guid documentId)
        {
            // Works like GetEventXml but reads the active events of documentId in pages of 1000,
            // so most documents need a single request.
            string userId = Preferences.Current.CurrentTelbenoUserId;
            string eventXML = string.Empty;
            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    int totalCount = 0;
                    int pageNumber = 0;
                    List<ZalsatiaEvent> events = new List<ZalsatiaEvent>();
                    // For example, 2500 active events take pages 1, 2 and 3 (1000, 1000 and 500),
                    // and paging stops once the collected count equals totalCount.
                    do
                    {
                        List<ZalsatiaEvent> pageEvents = proxy.GetActiveEvents(m_IsLocal, userId, documentId.ToString(), 1000, ++pageNumber, ref totalCount, string.Empty);
                        if (pageEvents.Count == 0)
                            break;
                        events.InsertRange(events.Count, pageEvents);
                    }
                    while (events.Count != totalCount);

                    eventXML = WriteEventsXml(events);
                    
                }
                catch (EndpointNotFoundException e)
                {
                    AddInTrace.WriteException(e);
                    MessageBox.Show("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", "Unable to Save Changes ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    m_isConnected = false;
                    eventXML = string.Empty;
                }
                catch (Exception e)
                {
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }
            },GetNewUSSClient());
            m_isConnected = true;
            return eventXML;
        }


        public int DeleteUserEvents()
        {
            // Removes every event of the current user with no document filter. Returns the service
            // result, or -1 when the endpoint is unreachable, and does not touch m_isConnected.
            int returnValue = -1;
                      string userId= Preferences.Current.CurrentTelbenoUserId  ;

            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    returnValue = proxy.DeleteAllEventsForUser(m_IsLocal, userId);
                    
                }
                catch (EndpointNotFoundException e)
                {
                    AddInTrace.WriteException(e);
                    MessageBox.Show("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", "Unable to Save Changes ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    returnValue = -1;
                }
                catch (Exception e)
                {
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }
            },GetNewUSSClient());

            return returnValue;            
        }

        /// <summary>
        /// Gets the pin event trail Xml
        /// </summary>
        /// <param name="pinId">The pin Id</param>
        /// <param name="documentId">The browser Id</param>
        /// <returns>The events in xml format when used by the browser dev kit</returns>
        public string GetPinEventTrailXml(Guid pinId, Guid documentId)
        {
            // Always returns an empty string, and no service call is made.
            return string.Empty;
        }

        /// <summary>
        /// Gets the init event
        /// </summary>
        public string GetInitEvent(Guid documentId)
        {
            // Returns the id of the document's Init event for the current user, or an empty string
            // when the endpoint cannot be reached.
            string userId = Preferences.Current.CurrentTelbenoUserId;
                       

            string eventId = string.Empty;
            ServiceHelper<UserStorageServiceClient>.Use(delegate(UserStorageServiceClient proxy)
            {
                try
                {
                    eventId = proxy.GetInitEventForZalsatiaDocument(m_IsLocal, userId, documentId.ToString());
                }
                catch (EndpointNotFoundException e)
                {
                    AddInTrace.WriteException(e);
                    // The message box is shown only if the flag was still true when the failure
                    // happened, and the flag is cleared at the same time.
                    if (m_isConnected)
                    {
                        m_isConnected = false;
                        MessageBox.Show("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", "Unable to Save Changes ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    
                }
                catch (Exception e)
                {
                    throw new Telbeno.Zalsatia.ExceptionHandler.TelbenoServiceException("We are currently unable to either save any new pins or save changes you've made to existing pins. Please try again in a few minutes.", e);
                }
            },GetNewUSSClient());
            m_isConnected = true;
            return eventId;
        }
        #endregion

        #endregion
    }
}
