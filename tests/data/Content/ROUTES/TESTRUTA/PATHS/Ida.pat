SIMISA@@@@@@@@@@JINX0P0t______

Serial ( 1 )
TrackPDPs ( 0 )
TrackPath (
	TrPathName ( "Ida" )
	Name ( "Ida" )
	TrPathStart ( "A" )
	TrPathEnd ( "B" )
	TrPathNodes ( 0 )
)
