<?xml version="1.0" encoding="UTF-8"?>
<!-- The CCD stylesheet: an HL7 CCD/CDA document to HTML. Compiled by xsltc into BEHC32Transform.GARRALIN_CCDStyleSheet. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:n1="urn:hl7-org:v3" exclude-result-prefixes="n1">
  <xsl:output method="html" encoding="UTF-8" indent="yes"/>
  <xsl:template match="/n1:ClinicalDocument">
    <html>
      <head><title><xsl:value-of select="n1:title"/></title></head>
      <body>
        <h1><xsl:value-of select="n1:title"/></h1>
        <xsl:for-each select="n1:recordTarget/n1:patientRole/n1:patient/n1:name">
          <h2>Patient: <xsl:value-of select="n1:given"/><xsl:text> </xsl:text><xsl:value-of select="n1:family"/></h2>
        </xsl:for-each>
        <xsl:for-each select="n1:component/n1:structuredBody//n1:section">
          <h3><xsl:value-of select="n1:title"/></h3>
          <div><xsl:value-of select="n1:text"/></div>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
