/*
 * Lists the kinds of configuration option, each mapped by XmlEnum to the plain name that appears
 * in the XML when it is read or written.
 */
using System;
using System.Xml.Serialization;

namespace Quest.Licensing.Configuration
{
	internal enum eOptionType 
	{ 
		[XmlEnum("Value")]otValue,
		[XmlEnum("Boolean")]otBoolean,
		[XmlEnum("BitFlag")]otBitFlag,
		[XmlEnum("BitValue")]otBitValue,
		[XmlEnum("HashValue")]otHashValue,
		[XmlEnum("CRC")]otCRC,
		[XmlEnum("Version")]otVersion,
		[XmlEnum("LicenseNumber")]otLicenseNumber,
		[XmlEnum("SkipOption")]otSkipOption
	}
}
