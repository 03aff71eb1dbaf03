/*
 * Reads HiveSync message parts out of an IElement tree through a DOMOperationBase helper. Each
 * extract method passes a fixed child element name and the caller's required flag to one of the
 * helper's extractElement, extractElementText, extractElementShort, extractElementInt or
 * extractElementByte calls, then converts or wraps what comes back. Compound parts such as Header,
 * Body, Cred, Meta, Data, Item and each command are built by handing the child element and the
 * same helper to their own constructors, so parsing descends through those types with this class's
 * methods. A malformed structure is reported with RepresentationException.
 */
using System;
using System.Collections;
using System.Globalization;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync.Codecs.Binary;
using Nexus.Protocol.HiveSync.Error;

namespace Nexus.Protocol.HiveSync {
	// utility class build around static methods
	internal class Util
	{

#region HiveSync message header and body elements

		// Extract an Element's text from a child element of the given parent.
		public static ProtocolVersion extractVerProto(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			// The ProtoVer text goes straight to the ProtocolVersion constructor, so turning that
			// text into a version is left to that constructor.
			return new ProtocolVersion(helper.extractElementText(eParent, "ProtoVer", bElementIsRequired));
		}
		public static string extractSessionID(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementText(eParent, "SessionID", bElementIsRequired);
		}
		public static String extractClientVersion(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementText(eParent, "ClientVer", bElementIsRequired);
		}
		public static String extractDeviceID(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementText(eParent, "DeviceID", bElementIsRequired);
		}
		public static String extractDeviceModel(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementText(eParent, "DeviceModel", bElementIsRequired);
		}
		public static String extractDeviceSN(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementText(eParent, "DeviceSN", bElementIsRequired);
		}
		public static short extractMessageID(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			// MsgID is read as a short, with 0 passed to the helper as the default.
			return helper.extractElementShort(eParent, "MsgID", bElementIsRequired, 0);
		}

		// Extract the Header element
		//
		public static SyncHeader extractSyncHeader(DOMOperationBase helper, IElement eParent) {

			// there must be a Header element in MsgRoot
			IElement eHeader = helper.extractElement(eParent, "Header", true);
			// The element is requested as required, yet the result is still checked, so a missing
			// Header always ends in RepresentationException here whatever the helper does with the
			// flag.
			if (eHeader == null) {
				throw new RepresentationException("missing Header");
			}

			// SyncHeader receives the same helper, so its children are read with the same element
			// access as the rest of the message.
			return new SyncHeader(helper, eHeader);
		}

		// Extract the Body element
		//
		public static SyncBody extractSyncBody(DOMOperationBase helper, IElement eParent) {

			// there must be a Body element in MsgRoot
			IElement eBody = helper.extractElement(eParent, "Body", true);
			// As with Header, a missing Body is turned into RepresentationException here.
			if (eBody == null) {
				throw new RepresentationException("missing Body");
			}

			return new SyncBody(helper, eBody);
		}

		// Extract the Cred element
		//
		public static Credential extractCred(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {

			// if not return null
			IElement eCred = helper.extractElement(eParent, "Cred", bElementIsRequired);
			// An absent optional Cred gives null rather than an empty Credential, so callers test
			// for null.
			if (eCred == null) {
				return null;
			}

			return new Credential(helper, eCred);
		}

		// Extract the Meta element
		//
		public static Meta extractMeta(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {

			// if not return null
			IElement eMeta = helper.extractElement(eParent, "Meta", bElementIsRequired);
			if (eMeta == null) {
				return null;
			}

			return new Meta(helper, eMeta);
		}

		// Extract the Data element
		//
		public static Data extractData(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {

			// if not return null
			IElement eData = helper.extractElement(eParent, "Data", bElementIsRequired);
			if (eData == null) {
				return null;
			}

			return new Data(helper, eData);
		}

		// extract commands to a list

		public static AbstractCommand[] extractCommands(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			// Commands are collected in the order their elements appear, and the returned array
			// keeps that order.
			ArrayList commands = new ArrayList();
			// Every child of eParent is visited, so each child must be a known command name or
			// Final; any other element name throws.
			foreach (IElement oChild in eParent.Children) {

				// extract object dependent on the element name
				string sElement = oChild.Name;
				// String.Equals compares ordinally and with case, so a child named "alert" falls
				// through to the unknown-command exception.
				if (sElement.Equals("Alert")) {
					commands.Add(new AlertCommand(helper, oChild));

				} else if (sElement.Equals("Exec")) {
					commands.Add(new ExecCommand(helper, oChild));

				} else if (sElement.Equals("Get")) {
					commands.Add(new GetCommand(helper, oChild));

				} else if (sElement.Equals("Put")) {
					commands.Add(new PutCommand(helper, oChild));

				} else if (sElement.Equals("Results")) {
					commands.Add(new ResultsCommand(helper, oChild));

				} else if (sElement.Equals("Status")) {
					commands.Add(new StatusCommand(helper, oChild));

				} else if (sElement.Equals("Sync")) {
					commands.Add(new SyncCommand(helper, oChild));

				} else if (sElement.Equals("Install")) {
					commands.Add(new InstallCommand(helper, oChild));
					
				} else if(sElement.Equals("Final")){
					// do nothing...
				} else {
					throw new RepresentationException(String.Format("Unknown command: {0}", sElement));
				}

			}

			// return as command sequence
			if (commands.Count < 1) {
				throw new RepresentationException("A message requires at least 1 command in its body");
			}
			// ToArray with typeof(AbstractCommand) builds an AbstractCommand[], so the as cast
			// returns the array.
			return (commands.ToArray(typeof(AbstractCommand)) as AbstractCommand[]);
		}//extractCommands

		// extract a Final element
		public static bool extractFinal(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			IElement eFinal = helper.extractElement(eParent, "Final", bElementIsRequired);
			if (eFinal == null) {
				// Only the presence of Final matters; its content is never read.
				return false;
			}
			return true;
		}

		// extract a Type element
		public static string extractType(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementText(eParent, "Type", bElementIsRequired);
        }

		// Extract a Cmd ID element
		public static short extractCommandId(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementShort(eParent, "CmdID", bElementIsRequired, 0);
		}

		// Extract an Alert Code element
		public static short extractAlertCode(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			// The alert code comes back as a short rather than an AlertCode value, so comparing it
			// with the enum needs a cast.
			return helper.extractElementShort(eParent, "Code", bElementIsRequired, 0);
		}

		// Extract an Item element
		public static Item extractItem(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			IElement eItem = helper.extractElement(eParent, "Item", bElementIsRequired);
			return new Item(helper, eItem);
		}

		// extract items to a list
		public static ArrayList extractItems(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			ArrayList items = new ArrayList();
			// Only children named exactly Item are kept; other children are ignored here instead
			// of raising an error.
			foreach (IElement oChild in eParent.Children) {
				if (oChild.Name == "Item") {
					items.Add(new Item(helper, oChild));
				}
			}

			// a required item container must hold at least one item
			if (bElementIsRequired && items.Count < 1) {
				// The element path is built just before the exception is thrown for an item
				// container without items.
				DumpParent(eParent);
				throw new RepresentationException("Item container Command without items");
			}
			return items;
		}//extractItems

		/// <summary>
		/// Builds a path string by walking from eParent upward, prefixing each level so outer
		/// elements come first, joined by a backslash; for an empty Body under a root with two
		/// children the result is "MsgRoot(Children=2) \ Body(Children=0)".
		/// </summary>
		private static void DumpParent(IElement eParent) {
			string ss = string.Empty;
			try {
				IElement e = eParent;
				while (e != null) {
					string s = "Children=" + e.Children.Count;
					if (e.Text != null && e.Text.Length > 0) {
						// Non-empty text replaces the child count in the label, while a non-null
						// Value is appended to whichever label is present.
						s = "Text=" + e.Text;
					}
					if (e.Value != null) {
						s = s + "Text=" + e.Value.ToString();
					}
					ss = e.Name + (s.Length > 0 ? "(" + s + ")" : "") + (ss.Length > 0 ? " \\ " : "") + ss;
					// For ElementImpl the walk stops once the wrapped Element has no parent; for
					// other IElement types it follows Parent until that returns null.
					if (e is ElementImpl && (e as ElementImpl).Element.Parent == null) {
						e = null;
					} else {
						e = e.Parent;
					}
				}
			}
			catch (Exception ) {
			}
		}

		public static string extractMessageRef(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementText(eParent, "MsgRefID", bElementIsRequired);
		}

		public static short extractCommandRef(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementShort(eParent, "RefID", bElementIsRequired, 0);
		}

		public static string extractPlatform(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementText(eParent, "Platform", bElementIsRequired);
		}

		public static DateTime extractLast(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			string s = helper.extractElementText(eParent, "Last", bElementIsRequired);
			if (s == null) {
				// An absent Last anchor yields DateTime.MinValue instead of null, because DateTime
				// is a value type.
				return DateTime.MinValue;
			}
			// InvariantInfo keeps parsing independent of the machine's culture; text DateTime
			// cannot parse raises FormatException.
			return DateTime.Parse(s, DateTimeFormatInfo.InvariantInfo);
		}

		public static DateTime extractNext(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			string s = helper.extractElementText(eParent, "Next", bElementIsRequired);
			if (s == null) {
				return DateTime.MinValue;
			}
			// Next follows the same rules as Last: MinValue when absent, culture-invariant parsing
			// otherwise.
			return DateTime.Parse(s, DateTimeFormatInfo.InvariantInfo);
		}

		public static Nexus.Core.SyncType extractSyncType(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			// The Mode byte is cast without a range check, so any value from 0 to 255 becomes a
			// SyncType even if the enum has no member for it.
			byte b = helper.extractElementByte(eParent, "Mode", bElementIsRequired, 0);
			return (Nexus.Core.SyncType)b;
		}

		public static string extractAppName(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementText(eParent, "AppName", bElementIsRequired);
		}

		public static string extractAppVer(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementText(eParent, "AppVer", bElementIsRequired);
		}

		public static string extractCreator(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementText(eParent, "Creator", bElementIsRequired);
		}

		public static int extractLength(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			// int.MinValue is passed as the default, not 0, so a real zero length can be told
			// apart from that default.
			return helper.extractElementInt(eParent, "Length", bElementIsRequired, int.MinValue);
		}

		public static int extractLUID(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			// LUID uses the same int.MinValue default as Length, since 0 may be a real identifier.
			return helper.extractElementInt(eParent, "LUID", bElementIsRequired, int.MinValue);
		}

		public static int extractGUID(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementInt(eParent, "GUID", bElementIsRequired, int.MinValue);
		}

		public static string extractSessionURI(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementText(eParent, "SessionURI", bElementIsRequired);
		}

		public static int extractMaxRespSize(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			// MaxRespSize also uses int.MinValue as its default, which a real size of 0 cannot be
			// mistaken for.
			return helper.extractElementInt(eParent, "MaxRespSize", bElementIsRequired, int.MinValue);
		}

		public static int extractMode(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			// This reads the same "Mode" element as extractSyncType, but as an int with 0 as the
			// default.
			return helper.extractElementInt(eParent, "Mode", bElementIsRequired, 0);
		}

		public static int extractOffset(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementInt(eParent, "Offset", bElementIsRequired, int.MinValue);
		}

		public static short extractStatusCode(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			// Status Code defaults to StatusCode.OK, while the alert reader above defaults the
			// same "Code" name to 0.
			return helper.extractElementShort(eParent, "Code", bElementIsRequired, StatusCode.OK);
		}

		public static string extractStatusDesc(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementText(eParent, "Desc", bElementIsRequired);
		}

		public static ReqClientAction extractAction(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			byte b = helper.extractElementByte(eParent, "Action", bElementIsRequired, 0);
			// The byte is cast to the flags enum, so 0x14 reads as UPDATE and SYNC together; set
			// bits from 0x20 to 0x80 have no names but are kept.
			return (ReqClientAction)b;
		}

		public static string extractName(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			return helper.extractElementText(eParent, "Name", bElementIsRequired);
		}

		public static bool extractMoreData(DOMOperationBase helper, IElement eParent, bool bElementIsRequired) {
			IElement eMoreData = helper.extractElement(eParent, "MoreData", bElementIsRequired);
			// Like Final, MoreData is a presence flag whose content is ignored.
			if (eMoreData != null) {
				return true;
			}
			return false;
		}


#endregion

	}//class

}//namespace
